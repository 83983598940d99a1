using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>Checks a configuration file's entries as a whole before any node is changed.</summary>
    public class ConfigurationValidator
    {
        /// <summary>Throws when an entry is empty or two cache configurations carry the same name (case ignored).</summary>
        public void ValidateConfiguration(object[] configuration)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < (configuration?.Length ?? 0); i++)
            {
                if (configuration[i] == null)
                    throw new ConfigurationException("Entry " + (i + 1) + " of the configuration is empty.");
                if (configuration[i] is Config.NewDom.CacheServerConfig cache && !string.IsNullOrEmpty(cache.Name) && !names.Add(cache.Name))
                    throw new ConfigurationException("Cache '" + cache.Name + "' is configured more than once.");
            }
        }
    }
}
