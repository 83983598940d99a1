using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a cache server tells the metric server about one of its caches.
    /// </summary>
    [Serializable]
    public class CacheMetaData
    {
        public CacheIdentifier Identifier { get; set; }

        public string SessionID { get; set; }

        public string ClusterIP { get; set; }

        public string ClientServerIP { get; set; }

        public int ClientServerPort { get; set; }

        public string Topology { get; set; }

        /// <summary>Comma separated addresses of the configured servers.</summary>
        public string ConfiguredServers { get; set; }

        public int ConfiguredServersCount { get; set; }

        public long CacheSize { get; set; }

        public bool FromReplica { get; set; }

        public string InstallationType { get; set; }
    }
}
