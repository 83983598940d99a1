using System;
using System.Collections.Generic;
using System.Xml;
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

        public string[] Servers { get; set; } = new string[0];

        /// <summary><see cref="Servers"/> as the file holds them, one <c>server</c> element each.</summary>
        [ConfigurationSection("server")]
        private BridgeServerName[] ServerNames
        {
            get { return Array.ConvertAll(Servers ?? new string[0], name => new BridgeServerName { Name = name }); }
            set { Servers = Array.ConvertAll(value, server => server.Name); }
        }

        internal static BridgeConfig Load(XmlElement element)
        {
            BridgeConfig bridge = new BridgeConfig
            {
                Id = CacheServerConfig.Attribute(element, "id"),
                Environment = CacheServerConfig.Attribute(element, "environment"),
                Port = CacheServerConfig.Number(element, "port", 9816)
            };
            List<string> servers = new List<string>();
            foreach (XmlElement server in element.GetElementsByTagName("server"))
                servers.Add(server.GetAttribute("name"));
            bridge.Servers = servers.ToArray();
            return bridge;
        }
    }

    /// <summary>A bridge node, <c>server</c> of <c>cache-bridge</c>.</summary>
    [Serializable]
    public class BridgeServerName
    {
        [ConfigurationAttribute("name")]
        public string Name { get; set; }
    }
}
