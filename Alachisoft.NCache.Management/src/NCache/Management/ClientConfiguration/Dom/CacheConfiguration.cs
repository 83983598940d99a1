/*
 * Holds one cache's entry in a client node's configuration, bound to the file through the
 * configuration attributes and sent between processes in compact form. The servers live in a
 * dictionary keyed by priority. The Servers property is the ordered array view the file binding
 * uses: it is rebuilt from the dictionary on every get, and every set replaces the dictionary. The
 * security settings travel as JSON text inside the compact stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.ClientConfiguration.Dom
{
    /// <summary>A client node's settings for one cache: its servers by priority, its client cache and defaults.</summary>
    [Serializable]
    public class CacheConfiguration : ICompactSerializable
    {
        [ConfigurationAttribute("id")]
        public string CacheId { get; set; }

        public Dictionary<int, CacheServer> ServersPriorityList { get; set; } = new Dictionary<int, CacheServer>();
        /// <summary>The servers in priority order, as the file lists them.</summary>
        [ConfigurationSection("server")]
        public CacheServer[] Servers
        {
            // Sorting by key gives priority order, and gaps close up in the array: priorities 0
            // and 2 come out at indexes 0 and 1.
            get { return ServersPriorityList.OrderBy(entry => entry.Key).Select(entry => entry.Value).ToArray(); }
            // ToDictionary throws on two servers with the same priority; a null array leaves an
            // empty list.
            set { ServersPriorityList = (value ?? new CacheServer[0]).ToDictionary(server => server.Priority); }
        }

        [ConfigurationAttribute("client-cache-id")]
        public string ClientCacheId { get; set; }

        [ConfigurationAttribute("load-balance")]
        public bool LoadBalance { get; set; }

        [ConfigurationAttribute("skip-unavailable-client-cache")]
        public bool SkipUnavailableClientCache { get; set; }

        [ConfigurationAttribute("reconnect-client-cache-interval")]
        public int RetryL1ConnectionInterval { get; set; }

        [ConfigurationAttribute("default-readthru-provider")]
        public string DefaultReadThruProvider { get; set; }

        [ConfigurationAttribute("default-writethru-provider")]
        public string DefaultWriteThruProvider { get; set; }

        /// <summary>How the client node signs in to the cache; none when not set.</summary>
        [ConfigurationSection("security")]
        public SecurityConfiguration SecurityConfiguration { get; set; }

        /// <summary>Takes the server out of the list; those after it move up one place.</summary>
        public void RemoveServer(string serverName)
        {
            // The remaining servers are renumbered 0, 1, 2 in their old order: removing B from
            // A(0), B(1), C(2) leaves A(0), C(1). Every server with that name is removed.
            Servers = Servers.Where(server => server.ServerName != serverName)
                .Select((server, priority) => new CacheServer { ServerName = server.ServerName, Priority = priority }).ToArray();
        }

        /// <summary>Puts the server at that place in the list, in place of one that is there.</summary>
        public void AddServer(string serverName, int priority)
        {
            // Any server already at that priority is overwritten; the others keep their
            // priorities, so they need not stay contiguous.
            ServersPriorityList[priority] = new CacheServer { ServerName = serverName, Priority = priority };
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(CacheId);
            writer.WriteObject(ServersPriorityList);
            writer.Write(ClientCacheId);
            writer.Write(LoadBalance);
            writer.Write(SkipUnavailableClientCache);
            writer.Write(RetryL1ConnectionInterval);
            writer.Write(DefaultReadThruProvider);
            writer.Write(DefaultWriteThruProvider);
            // SecurityConfiguration is not compact-serializable, so it goes as JSON text, or null
            // when absent; Deserialize reads it last to match.
            writer.Write(SecurityConfiguration == null ? null : JsonSerializer.Serialize(SecurityConfiguration));
        }

        public void Deserialize(CompactReader reader)
        {
            CacheId = reader.ReadString();
            // Reads in the same order Serialize writes, so the priorities come back exactly as the
            // sender had them.
            ServersPriorityList = reader.ReadObjectAs<Dictionary<int, CacheServer>>();
            ClientCacheId = reader.ReadString();
            LoadBalance = reader.ReadBoolean();
            SkipUnavailableClientCache = reader.ReadBoolean();
            RetryL1ConnectionInterval = reader.ReadInt32();
            DefaultReadThruProvider = reader.ReadString();
            DefaultWriteThruProvider = reader.ReadString();
            string security = reader.ReadString();
            SecurityConfiguration = security == null ? null : JsonSerializer.Deserialize<SecurityConfiguration>(security);
        }
    }
}
