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

        /// <summary>For an item a client cache loads: ties its copy to the item in the cache behind.</summary>
        public CacheSyncDependency SyncDependency { get; set; }

        public bool IsSyncDependencyEncrypted { get; set; }

        /// <summary>The cache the sync dependency ties the item to, and the user it is reached as.</summary>
        public ISyncCache SyncCache
        {
            get { return SyncDependency?.SyncCache; }
        }

        public string SyncCacheUserName
        {
            get { return SyncDependency?.UserId; }
        }

        public string SyncCachePassword
        {
            get { return SyncDependency?.Password; }
        }

        /// <summary>The client the item came from.</summary>
        public string ClientID { get; set; }

        /// <summary>The bytes the item takes.</summary>
        public long InternalSize { get; set; }

        /// <summary>The item is a data type (list, queue, dictionary, set or counter) of the kind <see cref="EntryType"/>.</summary>
        public bool IsCollectionItem { get; set; }

        public Common.Caching.EntryType EntryType { get; set; }

        /// <summary>The lock the write holds on the item, and how it treats the item's lock and version.</summary>
        public object LockId { get; set; }

        public Common.Locking.LockAccessType AccessType { get; set; } = Common.Locking.LockAccessType.IGNORE_LOCK;

        public DateTime LastModifiedTime { get; set; }
    }
}
