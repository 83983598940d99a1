using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Management.ClientConfiguration.Dom
{
    /// <summary><c>&lt;security&gt;</c> of a cache in <c>client.ncconf</c>: how the client node signs in to the
    /// cache, with a user (its password stored encrypted) or with a group managed service account.</summary>
    [Serializable]
    public class SecurityConfiguration
    {
        [ConfigurationSection("user")]
        public SecurityUser User { get; set; }

        [ConfigurationSection("gmsa")]
        public GmsaSettings GmsaSettings { get; set; }
    }

    [Serializable]
    public class SecurityUser
    {
        [ConfigurationAttribute("id")]
        public string UserId { get; set; }

        [ConfigurationAttribute("password")]
        public string Password { get; set; }
    }

    [Serializable]
    public class GmsaSettings
    {
        [ConfigurationAttribute("enabled")]
        public bool EnableGmsa { get; set; }
    }
}
