using System;
using System.Xml;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// The expirations a cache gives what is stored without one of its own:
    /// <code>
    /// &lt;expiration-policy&gt;
    ///   &lt;absolute-expiration default="300" default-enabled="True"/&gt;   (seconds)
    ///   &lt;sliding-expiration default="60" default-enabled="False"/&gt;
    /// &lt;/expiration-policy&gt;
    /// </code>
    /// </summary>
    [Serializable]
    public class ExpirationPolicy
    {
        [ConfigurationSection("absolute-expiration")]
        public ExpirationDefault AbsoluteExpiration { get; set; } = new ExpirationDefault();

        [ConfigurationSection("sliding-expiration")]
        public ExpirationDefault SlidingExpiration { get; set; } = new ExpirationDefault();

        internal static ExpirationPolicy Load(XmlElement element)
        {
            ExpirationPolicy policy = new ExpirationPolicy();
            policy.AbsoluteExpiration = ExpirationDefault.Load(element["absolute-expiration"]);
            policy.SlidingExpiration = ExpirationDefault.Load(element["sliding-expiration"]);
            return policy;
        }
    }

    [Serializable]
    public class ExpirationDefault
    {
        /// <summary>Seconds.</summary>
        [ConfigurationAttribute("default")]
        public int Default { get; set; }

        [ConfigurationAttribute("default-enabled")]
        public bool DefaultEnabled { get; set; }

        internal static ExpirationDefault Load(XmlElement element)
        {
            ExpirationDefault expiration = new ExpirationDefault();
            if (element == null) return expiration;
            expiration.Default = CacheServerConfig.Number(element, "default", 0);
            expiration.DefaultEnabled = CacheServerConfig.Flag(element, "default-enabled", false);
            return expiration;
        }
    }
}
