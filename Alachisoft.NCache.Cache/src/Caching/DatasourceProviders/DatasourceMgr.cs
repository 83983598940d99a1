using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// The backing source of a cache: its read-through providers by lower-cased name, and the
    /// loading of an item the cache misses into the cache.
    /// </summary>
    public partial class DatasourceMgr : IDisposable
    {
        private readonly CacheRuntimeContext _context;
        private readonly Dictionary<string, ReadThruProviderMgr> _readers = new Dictionary<string, ReadThruProviderMgr>();
        private readonly string _defaultReader;

        public DatasourceMgr(string cacheName, BackingSource source, CacheRuntimeContext context)
        {
            _context = context;
            StartWriters(cacheName, source.Writethru);
            if (source.Readthru == null || !source.Readthru.Enabled)
                return;

            foreach (Provider provider in source.Readthru.Providers)
            {
                string name = provider.ProviderName.ToLower();
                _readers[name] = new ReadThruProviderMgr(cacheName, provider);
                if (provider.IsDefaultProvider || _defaultReader == null)
                    _defaultReader = name;
            }
        }

        public bool IsReadThruEnabled
        {
            get { return _readers.Count > 0; }
        }

        /// <summary>The provider of that name; the default one when no name is given.</summary>
        public ReadThruProviderMgr GetReadThruProviderMgr(string providerName)
        {
            ReadThruProviderMgr reader;
            _readers.TryGetValue(string.IsNullOrEmpty(providerName) ? _defaultReader : providerName.ToLower(), out reader);
            return reader;
        }

        /// <summary>
        /// Loads the key's item from the provider and stores it in the cache; <paramref name="entry"/>
        /// is null when the provider has no item for the key.
        /// </summary>
        public void ResyncCacheItem(string key, out CacheEntry entry, ref BitSet flag, string group, string subGroup,
            string providerName, OperationContext operationContext)
        {
            ReadThruProviderMgr reader = GetReadThruProviderMgr(providerName);
            if (reader == null)
                throw new OperationFailedException("Read-through provider '" + providerName + "' is not configured for this cache.");

            // A client cache's provider asks the cache behind with the caller's read-through options.
            if (reader.DSReader is Common.DataSource.ICustomReadThru custom)
            {
                Runtime.Caching.ReadThruOptions options = operationContext.GetValueByField(OperationContextFieldName.ReadthruOptions) as Runtime.Caching.ReadThruOptions;
                custom.ReadMode = options?.Mode ?? Runtime.Caching.ReadMode.None;
                custom.ProviderName = options?.ProviderName;
            }
            entry = reader.ReadThru(key, _context);
            if (entry == null)
                return;
            // A client cache writes what it is given through to the cache behind it; what it
            // loaded from there goes straight into its local store, or it would be written back.
            // A full-data one keeps only items of its reference types, as with what it is given.
            if (_context.CacheImpl is ClientCache clientCache)
            {
                if (!clientCache.ShouldAddToClientCache(entry)) { flag = entry.Flag; return; }
                if (entry.SyncDependency != null)
                    _context.SyncManager.AddDependency(key, entry.SyncDependency);
                _context.CacheImpl.InternalCache.Insert(key, entry, true, null, 0, LockAccessType.IGNORE_LOCK, operationContext);
            }
            else
                _context.CacheRoot.Insert(key, entry, operationContext);
            flag = entry.Flag;
        }

        public void Dispose()
        {
            foreach (ReadThruProviderMgr reader in _readers.Values)
                reader.Dispose();
            _readers.Clear();
            StopWriters();
        }
    }
}
