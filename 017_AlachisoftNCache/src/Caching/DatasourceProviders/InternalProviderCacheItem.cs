using System;
using System.Collections;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// An item the cache hands its own providers (the client cache's), with what the cache keeps
    /// beside the value: its flags, version, type name, query information and subgroup.
    /// </summary>
    [Serializable]
    public class InternalProviderCacheItem : ProviderCacheItem
    {
        public InternalProviderCacheItem(object value)
            : base(value)
        {
        }

        public BitSet Flags { get; set; }

        public ulong Version { get; set; }

        public string Type { get; set; }

        public Hashtable QueryInfo { get; set; }

        public string SubGroup { get; set; }

        /// <summary>For an item a client cache loads: ties its copy to the item in the cache behind.</summary>
        public CacheSyncDependency SyncDependency { get; set; }
    }
}
