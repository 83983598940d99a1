using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// Provides Singleton instances of DistributionMapPersister corresponding to index path
    /// </summary>
    public class DistributionMapPersisterManager
    {
        /// <summary>
        /// Keyed by index path only. A later call for the same path gets the first persister even
        /// if its cache name differs.
        /// </summary>
        private static IDictionary<string, DistributionMapPersister> _instances = new Dictionary<string, DistributionMapPersister>();
        private static object _syncLock = new object();

        /// <summary>
        /// Provides singleton DistributionMapPersister instance for specified path.
        /// </summary>
        /// <param name="indexPath">path where the hashmap is to be persisted</param>
        /// <param name="cacheName">Name of the cache</param>
        /// <returns>DistributionMapPersister for the path</returns>
        public static DistributionMapPersister GetDistributionMapPersister(string indexPath, string cacheName)
        {
            lock (_syncLock)
            {
                // A null path is rejected before the lookup, because Dictionary would throw on a
                // null key anyway.
                if (indexPath == null)
                    throw new ArgumentNullException("indexPath");

                DistributionMapPersister instance;
                if (_instances.TryGetValue(indexPath, out instance))
                {
                    return instance;
                }

                DistributionMapPersister persister = new DistributionMapPersister(indexPath, cacheName);
                _instances.Add(indexPath, persister);
                return persister;
            }
        }

        /// <summary>
        /// Only drops the cached instance. The persisted file stays on disk.
        /// </summary>
        public static void RemoveDistributionMapPersister(string indexPath)
        {
            lock (_syncLock)
            {
                if (_instances.ContainsKey(indexPath))
                {
                    _instances.Remove(indexPath);
                }
            }
        }
    }
}
