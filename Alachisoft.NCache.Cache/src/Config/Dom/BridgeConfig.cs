using System;
using System.Collections.Generic;
using System.Xml;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// The bridge a cache sends its writes to, the <c>cache-bridge</c> element of its
    /// <c>cache-settings</c>:
    /// <code>
    /// &lt;cache-bridge id="myBridge" environment="east" port="9816"&gt;
    ///   &lt;server name="127.0.0.1"/&gt;
    /// &lt;/cache-bridge&gt;
    /// </code>
    /// The bridge knows the cache as "name.environment"; port is the bridge's client port; the
    /// servers are the bridge's nodes, tried in turn.
    /// </summary>
    [Serializable]
    public class BridgeConfig
    {
        [ConfigurationAttribute("id")]
        public string Id { get; set; }

        [ConfigurationAttribute("environment")]
        public string Environment { get; set; }

        [ConfigurationAttribute("port")]
        public int Port { get; set; } = 9816;

        /// <summary>The cache's role on the bridge, "active" or "passive".</summary>
        [ConfigurationAttribute("status")]
        public string Status { get; set; }

        /// <summary>The bridge's nodes, one <c>server</c> element each, in the order of their priority.</summary>
        [ConfigurationSection("server")]
        public BridgeServerInfo[] Servers { get; set; } = new BridgeServerInfo[0];

        internal static BridgeConfig Load(XmlElement element)
        {
            BridgeConfig bridge = new BridgeConfig
            {
                Id = CacheServerConfig.Attribute(element, "id"),
                Environment = CacheServerConfig.Attribute(element, "environment"),
                Port = CacheServerConfig.Number(element, "port", 9816),
                Status = CacheServerConfig.Attribute(element, "status")
            };
            List<BridgeServerInfo> servers = new List<BridgeServerInfo>();
            foreach (XmlElement server in element.GetElementsByTagName("server"))
                servers.Add(new BridgeServerInfo { ServerName = server.GetAttribute("name"), Priority = servers.Count });
            bridge.Servers = servers.ToArray();
            return bridge;
        }
    }

}
