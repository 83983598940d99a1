/*
 * Tracks, for one bucket, the keys that received operations while the bucket's data was loading,
 * along with the bucket's load state. The key set and the state use separate locks, so each is
 * read and changed atomically without blocking the other. Adding a duplicate key or removing an
 * absent one leaves the set unchanged.
 */
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    internal class OpsDuringLoadHandler : IOpsDuringLoadHandler
    {
        private object _opLock = new object();
        /// <summary>
        /// Uses the default string comparer, so keys match by exact ordinal, case-sensitive
        /// equality.
        /// </summary>
        private ISet<string> _keyBasedOpsWhileLoading = new HashSet<string>();

        private DataLoadState _dataLoadState;
        private object _bucketStateMutex = new object();

        public DataLoadState DataLoadState
        {
            get
            {
                lock (_bucketStateMutex)
                {
                    return _dataLoadState;
                }
            }
            set
            {
                lock (_bucketStateMutex)
                {
                    _dataLoadState = value;
                }
            }
        }

        public void AddKeyToOpsWhileLoading(string key)
        {
            lock (_opLock)
            {
                _keyBasedOpsWhileLoading.Add(key);
            }
        }

        public void RemoveKeyFromOpsWhileLoading(string key)
        {
            lock (_opLock)
            {
                _keyBasedOpsWhileLoading.Remove(key);
            }
        }

        public bool IsOpReceivedWhileLoading(string key)
        {
            lock (_opLock)
            {
                return _keyBasedOpsWhileLoading.Contains(key);
            }
        }

        public void ClearOpsWhileLoading()
        {
            lock (_opLock)
            {
                _keyBasedOpsWhileLoading.Clear();
            }
        }
    }
}
