/*
 * Runs the sending side of state transfer for the Lucene module, one bucket at a time. The first
 * request for a bucket creates a LuceneBucket and records it as both active and passive. Active
 * entries are buckets still sending; passive entries stay until RemoveBucketData deletes the
 * bucket's writer data. TransferData calls are serialized by _lock, and each call returns the next
 * piece of index data after the last received chunk. When a bucket completes, it deletes the
 * persisted .modulemap files. TransferInstanes separately sends the serialized server-object
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.LuceneCachingModule;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Util;

namespace LuceneCachingModule
{
    public class StateTransferManager : IDisposable, IStateTransferManager
    {
        private LuceneServerObjectManager _objectManager;
        private IDictionary<int, LuceneBucket> _activeBuckets = new Dictionary<int, LuceneBucket>();
        private IDictionary<int, LuceneBucket> _passiveBuckets = new Dictionary<int, LuceneBucket>();
        private Alachisoft.NCache.Common.Logger.ILogger NCacheLog;
        object _lock = new object();
        object _removeLock = new object();
        bool _instancesTransfered;
        private string indexDataPath;
        internal Alachisoft.NCache.Common.Net.Address _receiverNode;
        internal bool _moveData;

        public StateTransferManager(LuceneServerObjectManager luceneServerObjectManager,Alachisoft.NCache.Common.Logger.ILogger logger, string indexPath, Alachisoft.NCache.Common.Net.Address receiveer, bool moveDat)
        {
            _objectManager = luceneServerObjectManager;
            NCacheLog = logger;
            this.indexDataPath = indexPath;
            _moveData = moveDat;
            _receiverNode = receiveer;
        }

        public bool InstancesTransfered
        {
            get
            {
                return _instancesTransfered;
            }
        }

        public Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo TransferData(int currentBucketId, Chunck lastReceivedchunck, ArrayList hashmap, Stream stream)
        {
            try
            {
                if (NCacheLog.IsInfoEnabled) NCacheLog.Info("StateTransferManager(TransferData)", $" Sending data for bucket {currentBucketId} Active Buckets count {_activeBuckets.Count}");
                lock (_lock)
                {
                    LuceneBucket lBucket = null;

                    // The first request for a bucket creates its LuceneBucket and puts the same
                    // object in both dictionaries.
                    if (!_activeBuckets.TryGetValue(currentBucketId, out lBucket))
                    {
                        lBucket = new LuceneBucket(this, currentBucketId, _objectManager, NCacheLog,this.indexDataPath);
                        _activeBuckets[currentBucketId] = lBucket;
                        _passiveBuckets[currentBucketId] = lBucket;
                    }

                    // Returns at once, without reading further data, for a bucket that has already
                    // finished.
                    if (lBucket.FullyTransfered)
                    {
                        return new Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo(true);
                    }

                    // Both maps are reloaded on every call, so each chunk is produced against the
                    // current hash map.
                    lBucket.LoadHashMap(hashmap);
                    lBucket.LoadIndexesMap();

                    Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo stateTxfrInfo = lBucket.GetIndexData(lastReceivedchunck, stream);

                    if (stateTxfrInfo.transferCompleted)
                    {
                        // Deletes every .modulemap file in the index path, not just one for this
                        // bucket. The bucket leaves the active set but stays passive until
                        // RemoveBucketData.
                        RemoveIndexMap();
                        _activeBuckets.Remove(currentBucketId);
                    }
                    return stateTxfrInfo;
                }
            }
            catch (Exception)
            {
                // Disposes and drops the failed bucket so the next request for it starts over with
                // a new LuceneBucket. If the bucket was never added, this indexer throws
                // KeyNotFoundException in place of the original exception.
                _activeBuckets[currentBucketId].Dispose();
                _activeBuckets.Remove(currentBucketId);
                throw;
            }
        }

        public void RemoveBucketData(int bucketId, string type)
        {
            // Takes _removeLock and then _lock. Because TransferData holds _lock, a removal waits
            // for any chunk being produced.
            lock (_removeLock)
            lock (_lock)
            {
                // Called on every removal, even for a bucket id that is not in the passive set.
                _objectManager.ReleaseRenewableSurrogates();
                if (_passiveBuckets != null && _passiveBuckets.ContainsKey(bucketId))
                {
                    LuceneBucket bucket = _passiveBuckets[bucketId];
                    bucket.RemoveWriter(bucketId);
                    bucket.Dispose();
                    _passiveBuckets.Remove(bucketId);
                }
            }
        }

        private void RemoveIndexMap()
        {
            // Matches paths ending in ".modulemap"; for example "books.modulemap" matches and
            // "books.modulemap.bak" does not. Only files directly in the index path are listed.
            Regex extnsion = new Regex(@"(\.modulemap)$");
            if (_objectManager != null)
            {
                Directory.EnumerateFiles(_objectManager.MetaDataMgr.IndexPath).Where(file => extnsion.Match(file).Success).ToList().ForEach(File.Delete);
            }
        }

        public void Dispose()
        {
            if (_activeBuckets != null)
            {
                IEnumerator<LuceneBucket> buckets = _activeBuckets.Values.GetEnumerator();
                while (buckets.MoveNext())
                {
                    buckets.Current.Dispose();
                }
                _activeBuckets.Clear();
            }

            if (_passiveBuckets != null)
            {
                IEnumerator<LuceneBucket> buckets = _passiveBuckets.Values.GetEnumerator();
                while (buckets.MoveNext())
                {
                    buckets.Current.Dispose();
                }
                _passiveBuckets.Clear();
            }

        }

        public Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo  TransferInstanes(Stream stream)
        {
            Alachisoft.NCache.LuceneCachingModule.ReplicationEngine.LuceneStateTransferInfo info = null;
            if(_objectManager != null)
            {
                info = _objectManager.GetStateInfo();
            }

            // With no state info, instances are still marked as transferred, so
            // InstancesTransfered becomes true either way.
            if(info == null)
            {
                _instancesTransfered = true;
                return new Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo(false);
            }
            HashVector objectVector = new HashVector();
            // The serialized state goes under the key "instances", and the item count passed on is
            // the number of server objects.
            objectVector["instances"] = SerializeClusterOperation(info);
            _instancesTransfered = true;
            return new Alachisoft.NCache.Caching.Topologies.Clustered.StateTxfrInfo(objectVector, false, info.ServerObjects.Count, stream, Alachisoft.NCache.Caching.Topologies.Clustered.DataType.CLIENTLIST);
        }

        private byte[] SerializeClusterOperation(object operation)
        {
            // Serializes the object with CompactBinaryFormatter into memory and returns the
            // resulting bytes.
            using (MemoryStream ms = new MemoryStream())
            {
                CompactBinaryFormatter.Serialize(ms, operation, "");

                return ms.ToArray();
            }
        }
    }
}
