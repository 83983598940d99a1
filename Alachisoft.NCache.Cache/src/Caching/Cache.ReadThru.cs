using System;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// Starts the read-through providers the configuration names, if any. A provider that
        /// can't start is logged and leaves the cache running without a backing source.
        /// </summary>
        private void StartDatasourceMgr()
        {
            if (_configuration.BackingSource == null)
                return;
            try
            {
                _context.DsMgr = new DatasourceMgr(Name, _configuration.BackingSource, _context);
            }
            catch (Exception e)
            {
                _context.NCacheLog.Error("Cache.StartDatasourceMgr", e.ToString());
            }
        }

        private void StopDatasourceMgr()
        {
            if (_context.DsMgr == null)
                return;
            _context.DsMgr.Dispose();
            _context.DsMgr = null;
        }

        /// <summary>
        /// The entry the read-through provider loads into the cache for a read that asks for it;
        /// null when the read does not, the cache has no provider or the provider has no item.
        /// </summary>
        private CacheEntry ReadThru(object key, BitSet flagMap, string group, string subGroup, ReadThruOptions readOptions,
            OperationContext operationContext)
        {
            if (readOptions == null || readOptions.Mode == ReadMode.None || _context.DsMgr == null || !_context.DsMgr.IsReadThruEnabled)
                return null;
            CacheEntry entry;
            _context.DsMgr.ResyncCacheItem(key as string, out entry, ref flagMap, group, subGroup, readOptions.ProviderName, operationContext);
            return entry;
        }
    }
}
