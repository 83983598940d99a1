using System;
using System.Collections;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Client
{
    /// <summary>A value with its expiration and what the cache keeps beside it, as stored in and read from a cache.</summary>
    public class CacheItem
    {
        public CacheItem()
        {
        }

        public CacheItem(object value)
        {
            Value = value;
        }

        public object Value { get; set; }

        public Expiration Expiration { get; set; }

        /// <summary>When the item expires, from its absolute expiration; <see cref="Cache.NoAbsoluteExpiration"/> when it has none.</summary>
        public DateTime AbsoluteExpiration
        {
            get { return Expiration != null && Expiration.Type == ExpirationType.Absolute ? DateTime.Now.Add(Expiration.ExpireAfter) : Cache.NoAbsoluteExpiration; }
        }

        public TimeSpan SlidingExpiration
        {
            get { return Expiration != null && Expiration.Type == ExpirationType.Sliding ? Expiration.ExpireAfter : Cache.NoSlidingExpiration; }
        }

        /// <summary>The version the server gave the item when it was read or last written.</summary>
        public CacheItemVersion Version { get; set; }

        public CacheItemPriority Priority { get; set; } = CacheItemPriority.Default;

        public string Group { get; set; }

        public string SubGroup { get; set; }

        public Tag[] Tags { get; set; }

        public NamedTagsDictionary NamedTags { get; set; }

        public CacheDependency Dependency { get; set; }

        public CacheSyncDependency SyncDependency { get; set; }

        public ResyncOptions ResyncOptions { get; set; }

        public bool IsResyncExpiredItems
        {
            get { return ResyncOptions != null && ResyncOptions.ResyncOnExpiration; }
        }

        public string ResyncProviderName
        {
            get { return ResyncOptions?.ProviderName; }
        }

        /// <summary>The flags the value is stored with (binary, compressed ...).</summary>
        public BitSet FlagMap { get; set; }

        public Hashtable QueryInfo { get; set; }

        /// <summary>The bytes the value took on the wire.</summary>
        public long Size { get; set; }

        public string TypeName { get; set; }

        /// <summary>What the item is in the cache: plain data or a data structure.</summary>
        public Common.Caching.EntryType EntryType { get; set; } = Common.Caching.EntryType.CacheData;

        /// <summary>The value as the cache stores it (serialized); set on an item read as stored.</summary>
        public byte[] GetSerializedValue { get; set; }

        /// <summary>The type name the cache keeps for the value.</summary>
        public string ObjectType { get; set; }

        /// <summary>The caching module the item belongs to; null for a client's own item.</summary>
        public Common.Extensibility.ModuleInfo ModuleInfo { get; set; }

        public bool IsModuleData
        {
            get { return ModuleInfo != null; }
        }

        public CacheItemUpdatedCallback CacheItemUpdatedCallback { get; set; }

        public CacheItemRemovedCallback CacheItemRemovedCallback { get; set; }

        public T GetValue<T>()
        {
            return (T)Value;
        }

        public void SetValue(object value)
        {
            Value = value;
        }
    }
}
