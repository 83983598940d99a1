using System;
using Alachisoft.NCache.Caching.CacheLoader;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// Starts the loader the configuration names, if any. A loader that can't start is logged
        /// and leaves the cache running.
        /// </summary>
        private void StartLoader()
        {
            Config.Dom.CacheLoader loader = _configuration.CacheLoader;
            if (loader == null || !loader.Enabled)
                return;
            try
            {
                _context.CRMgr = new CacheLoaderRefresherManager(_context, loader.GetLoaderConfig(), loader.GetDatasetJobs());
                _context.CRMgr.Start();
            }
            catch (Exception e)
            {
                _context.NCacheLog.Error("Cache.StartLoader", e.ToString());
            }
        }

        private void StopLoader()
        {
            if (_context.CRMgr == null)
                return;
            _context.CRMgr.Dispose();
            _context.CRMgr = null;
        }
    }
}
