using Alachisoft.NCache.BridgeClient;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>Sends the cache's writes to the bridge its settings name; null when they name none.</summary>
        internal BridgeReplicator BridgeReplicator { get; set; }

        /// <summary>Whether the cache is the passive target of its bridge, which another cache writes to.</summary>
        public bool IsBridgeTargetCache { get; set; }

        /// <summary>The caches keep the bytes their clients send (the socket server's binary data format).</summary>
        public DataFormat InMemoryDataFormat { get; set; } = DataFormat.Binary;
    }
}
