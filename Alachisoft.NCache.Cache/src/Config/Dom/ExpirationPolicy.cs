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

        /// <summary>Whether any of the default expirations is on, as the settings pages set it.</summary>
        [ConfigurationAttribute("enabled")]
        public bool IsExpirationEnabled { get; set; }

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
        public long Default { get; set; }

        [ConfigurationAttribute("default-enabled")]
        public bool DefaultEnabled { get; set; }

        /// <summary>Seconds of the longer default expiration.</summary>
        [ConfigurationAttribute("longer")]
        public long Longer { get; set; }

        [ConfigurationAttribute("longer-enabled")]
        public bool LongerEnabled { get; set; }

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
