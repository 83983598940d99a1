using System;
using System.Xml;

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
        public ExpirationDefault AbsoluteExpiration { get; set; } = new ExpirationDefault();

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
        public int Default { get; set; }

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
