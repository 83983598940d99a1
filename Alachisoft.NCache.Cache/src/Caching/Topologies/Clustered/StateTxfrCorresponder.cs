using System;
using System.Collections;
using System.IO;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The kinds of bucket transfer a member asks for.</summary>
    internal static class StateTxfrResponder
    {
        /// <summary>A member takes buckets over from another partition; it must be their temporary owner.</summary>
        public const byte PARTITIAL_STATE_TXFR_REQ = 1;

        /// <summary>A replica brings its copy of its coordinator's buckets up to date.</summary>
        public const byte DIFFERENTIAL_STATE_TXFR_REQ = 2;
    }

    /// <summary>
    /// Serves one member's bucket transfer from the member that holds the buckets: the items of the
    /// requested bucket in chunks of about <see cref="_threshold"/> bytes, then the changes made to
    /// the bucket while its items went out. One corresponder is kept per requesting member.
    /// </summary>
    internal class StateTxfrCorresponder : IDisposable
    {
        protected ClusterCacheBase _parent;
        protected DistributionManager _distMgr;
        protected Address _clientNode;
        protected byte _transferType;
        protected readonly string _uid = Guid.NewGuid().ToString();

        /// <summary>Bytes of item values a chunk carries at most (one item may pass it).</summary>
        protected long _threshold = 20480;
        protected Stream stream;

        protected int _currentBucket = -1;
        protected ClusteredArrayList _keyList;
        protected int _keyCount;
        protected bool _sendLogData;

        /// <summary>The items of the chunk last sent, kept until the requester asks for the next one.</summary>
        protected HashVector _result = new HashVector();

        /// <summary>The items of the current bucket already sent, by key, as <see cref="Mark"/> gives them.</summary>
        private readonly Hashtable _sentKeys = new Hashtable();
        private int _lastTxfrId;
        private StateTxfrInfo _lastInfo;

        internal StateTxfrCorresponder(ClusterCacheBase parent, DistributionManager distMgr, Address requestingNode, byte transferType)
        {
            _parent = parent;
            _distMgr = distMgr;
            _clientNode = requestingNode;
            _transferType = transferType;
            stream = new MemoryStream((int)_threshold);
        }

        /// <summary>
        /// The next chunk of the first bucket of <paramref name="bucketIds"/>. A request with the id of
        /// the chunk sent last is a retry and gets that chunk again; id 1 starts the bucket afresh.
        /// </summary>
        public StateTxfrInfo TransferBucket(ArrayList bucketIds, bool sparsedBuckets, int expectedTxfrId)
        {
            stream.Seek(0, SeekOrigin.Begin);

            if (bucketIds == null || bucketIds.Count == 0)
                return new StateTxfrInfo(new HashVector(), true, 0, null, DataType.CacheItems);

            int bucketId = (int)bucketIds[0];
            if (_transferType == StateTxfrResponder.PARTITIAL_STATE_TXFR_REQ && !_distMgr.VerifyTemporaryOwnership(bucketId, _clientNode))
            {
                // The bucket went to another member meanwhile: nothing of it is sent.
                if (_parent.NCacheLog.IsInfoEnabled) _parent.NCacheLog.Info("StateTxfrCorresponder.TransferBucket", bucketId + " ownership changed");
                return new StateTxfrInfo(true);
            }

            lock (this)
            {
                if (bucketId != _currentBucket || expectedTxfrId == 1 && _lastTxfrId != 1)
                {
                    PopulateDataForNewBucket(bucketId, expectedTxfrId, false);
                }
                else if (expectedTxfrId == _lastTxfrId && _lastInfo != null)
                {
                    return _lastInfo;
                }
                else
                {
                    UpdateDataOfExistingBucket(expectedTxfrId);
                }

                _lastTxfrId = expectedTxfrId;
                _lastInfo = _sendLogData ? GetLoggedData(bucketIds, false) : GetData(bucketId, false);
                return _lastInfo;
            }
        }

        /// <summary>Takes the keys the bucket holds now; they go out in the chunks that follow.</summary>
        protected virtual void PopulateDataForNewBucket(int bucketId, int expectedTxfrId, bool includeEventMessages)
        {
            _currentBucket = bucketId;
            _keyCount = 0;
            _sendLogData = false;
            _sentKeys.Clear();
            _result = new HashVector();
            _keyList = new ClusteredArrayList(GetBucketKeys(bucketId));
        }

        /// <summary>The requester has the chunk sent last.</summary>
        protected virtual void UpdateDataOfExistingBucket(int expectedTxfrId)
        {
            _result = new HashVector();
        }

        /// <summary>The next chunk of the bucket's items; the last one is followed by the changes made meanwhile.</summary>
        protected virtual StateTxfrInfo GetData(int bucketId, bool includeEventMessages)
        {
            long size = 0;
            while (_keyCount < _keyList.Count && size < _threshold)
            {
                object key = _keyList[_keyCount++];
                CacheEntry entry = GetEntry(key);
                if (entry == null) continue;
                _result[key] = entry;
                _sentKeys[key] = Mark(entry);
                size += entry.DataSize;
            }

            if (_keyCount >= _keyList.Count)
                _sendLogData = true;

            return new StateTxfrInfo(_result, false, size, stream, DataType.CacheItems);
        }

        /// <summary>
        /// The changes made to the bucket while its items went out, by key: items added or changed
        /// since (their <see cref="Mark"/> is another than when they were sent) and items removed since. Ends the bucket.
        /// </summary>
        protected virtual StateTxfrInfo GetLoggedData(ArrayList bucketIds, bool includeEventMessage)
        {
            Hashtable keysNow = new Hashtable();
            foreach (object key in GetBucketKeys(_currentBucket))
                keysNow[key] = null;

            long size = 0;
            foreach (object key in keysNow.Keys)
            {
                CacheEntry entry = GetEntry(key);
                if (entry == null) continue;
                object mark = Mark(entry);
                if (Equals(_sentKeys[key], mark)) continue;
                _result[key] = new InsertLoggedOperation(key, entry);
                _sentKeys[key] = mark;
                size += entry.DataSize;
            }
            foreach (object key in _sentKeys.Keys)
            {
                if (!keysNow.ContainsKey(key))
                    _result[key] = new RemoveLoggedOperation(key);
            }

            return new StateTxfrInfo(_result, true, size, stream, DataType.LoggedOperations);
        }

        /// <summary>An item as it is now: its entry (a write stores another) and a data type's version (its data changes in place).</summary>
        private static object Mark(CacheEntry entry) => (entry, (entry as DataTypeEntry)?.DataTypeVersion);

        private ICollection GetBucketKeys(int bucketId)
        {
            HashedLocalCache store = _parent.InternalCache as HashedLocalCache;
            return store != null ? store.GetKeyList(bucketId) : new ArrayList();
        }

        private CacheEntry GetEntry(object key)
        {
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.UtcNow;
            return _parent.InternalCache.Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, new OperationContext());
        }

        public virtual void Dispose()
        {
            _keyList = null;
            _result = null;
            stream?.Dispose();
        }
    }
}
