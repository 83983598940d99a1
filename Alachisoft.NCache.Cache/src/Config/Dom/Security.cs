using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// <c>&lt;security&gt;</c> of a cache's settings: whether its security is on, the directory that signs
    /// its users in, and the users, groups and gMSA accounts that may use it.
    /// </summary>
    [Serializable]
    public class Security
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationSection("ldap")]
        public DomainController DomainController { get; set; } = new DomainController();

        [ConfigurationSection("ldap-secondary")]
        public DomainController SecondaryDomainController { get; set; } = new DomainController();

        [ConfigurationSection("user")]
        public User[] Users { get; set; }

        [ConfigurationSection("group")]
        public Group[] Groups { get; set; }

        [ConfigurationSection("gmsa-user")]
        public GmsaUser[] gmsaUsers { get; set; }
    }
}
