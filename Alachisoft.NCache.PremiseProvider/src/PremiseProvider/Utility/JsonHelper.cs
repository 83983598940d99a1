using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Newtonsoft.Json;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>
    /// Selects which of the two version numbers a check applies to.
    /// </summary>
    public enum VersionInfoType
    {
        Config,
        Deployment
    }

    /// <summary>
    /// Choices when stored and incoming configuration versions differ.
    /// </summary>
    public enum ConfigurationVersionOption
    {
        ReloadDeployment,
        ReloadConfig,
        OverrideConfig,
        Compatible,
        Bridge,
        // Keeps the configuration the manager holds (another version's callers name it).
        Current,
        // Refreshes nothing: the manager keeps its configuration and rebuilds its client cache managers.
        Latest
    }

    /// <summary>
    /// Describes one expected JSON attribute by name and token type.
    /// </summary>
    public struct JsonAttribute
    {
        public string attributeName;
        public JTokenType attributeType;
    }

    public struct JsonObject
    {
        public List<object> objects;
    }
}
