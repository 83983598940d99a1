using System.Threading;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Cache.DataPersistence.StorageLogicUnit.Indexing
{
    /// <summary>
    /// Builds the query indices of entries loaded from a persistence store.
    /// </summary>
    internal interface IPersistedDataIndicesGenerator
    {
        void PopulateQueryInfo(TypeInfoMap typeInfoMap, string key, CacheEntry entry);

        int GetIndicesErrorCount();
    }

    internal class PersistedDataIndicesGenerator : IPersistedDataIndicesGenerator
    {
        private readonly string _cacheName;
        private readonly bool _isEncryptionEnabled;
        private int _errorCount;

        public PersistedDataIndicesGenerator(string cacheName, bool isEncryptionEnabled)
        {
            _cacheName = cacheName;
            _isEncryptionEnabled = isEncryptionEnabled;
        }

        /// <summary>
        /// Entries carry no query info of their own here: the indexed attributes are read from the
        /// value when a query runs, so a loaded entry only needs a value to read them from; one
        /// without is counted as an error.
        /// </summary>
        public void PopulateQueryInfo(TypeInfoMap typeInfoMap, string key, CacheEntry entry)
        {
            if (typeInfoMap != null && entry.Value == null)
                Interlocked.Increment(ref _errorCount);
        }

        public int GetIndicesErrorCount()
        {
            return Volatile.Read(ref _errorCount);
        }
    }
}
