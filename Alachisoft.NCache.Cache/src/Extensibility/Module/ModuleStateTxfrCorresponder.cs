/*
 * Serves bucket data to a requesting node during module state transfer. Each TransferBucket call
 * rewinds one reusable MemoryStream. When the effective transfer type is 1, it drops buckets whose
 * temporary ownership no longer matches the requester. It then flags the remaining buckets in the
 * parent CachingModule's transfer-status table and asks the parent's GetData for the first
 * bucket's data. The instance remembers the last bucket it served so it can tell a new bucket from
 * a repeated one.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using System.IO;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.DataStructures;

using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Util;
using Runtime = Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache;
using Alachisoft.NCache.Caching.Util;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// Stub class for probable state transfer inheritance
    /// </summary>    
    internal class ModuleStateTxfrCorresponder : IDisposable
    {
        /// <summary>
        /// Initial capacity in bytes of the reusable stream, set to 20480 in the constructor.
        /// </summary>
        protected long _threshold;
        /// <summary>
        /// Starts at -1 to mark that no bucket has been served yet.
        /// </summary>
        protected int _currentBucket;
        internal CacheContext _cacheContext;


        private DistributionManager _distMgr;
        /// <summary>
        /// Lastsent tx contains information about the bucket being tx and
        /// the data sent.
        /// </summary>
        protected StateTxfrInfo _lastStateTrxferInfo;

        private Stream stream;

        private Address _clientNode;

        /// <summary>
        /// Effective type used for the ownership check; it can differ from the requested type kept
        /// in _actualTransferType, which alone decides the last GetData argument.
        /// </summary>
        private byte _transferType;

        private byte _actualTransferType;

        private bool _transferTypeChanged;

        private CachingModule _parent;

        internal ModuleStateTxfrCorresponder(CachingModule parent,
            DistributionManager distMgr,
            Address requestingNode, byte transferType, CacheContext cacheContext)
        {
            _threshold = 20480;
            _currentBucket = -1;
            _parent = parent;
            _cacheContext = cacheContext;
            _distMgr = distMgr;
            _clientNode = requestingNode;
            // Example: on a node started as mirror, a request of type 2 gives _transferType 1 and
            // _actualTransferType 2. Ownership is therefore verified, but GetData receives false.
            // On a non-mirror node, a type 2 request keeps 2 and skips the ownership check.
            _transferType =
                (byte)(_cacheContext.IsStartedAsMirror && transferType == 2
                    ? 1
                    : transferType);
            _transferTypeChanged = _cacheContext.IsStartedAsMirror && transferType == 2;
            _actualTransferType = transferType;


            // Allocated once and reused by every TransferBucket call.
            stream = new MemoryStream((int)_threshold);
        }


        /// <summary>
        /// This is the method responsible for transfering a bucket.
        /// </summary>
        public StateTxfrInfo TransferBucket(ArrayList bucketIds, Chunck chunck, int expectedTxfrId)
        {
            // Rewinds the shared stream so each call writes from its start.
            stream.Seek(0, SeekOrigin.Begin);

            // The scan runs from the end, so RemoveAt never shifts an entry that has not yet been
            // visited.
            if (bucketIds != null)
            {
                // A bucket whose temporary ownership does not match the requesting node is
                // logged and removed from the list, so it is not sent.
                for (int i = bucketIds.Count - 1; i >= 0; i -= 1)
                {
                    int bucket = (int)bucketIds[i];
                    if (_transferType == 1 &&
                        !_distMgr.VerifyTemporaryOwnership(bucket, _clientNode))
                    {
                        if (_cacheContext.NCacheLog.IsInfoEnabled)
                            _cacheContext.NCacheLog.Info("ModuleStateTxfrCorresponder.TransferBucket",
                                bucket + " ownership changed");
                        bucketIds.RemoveAt(i);
                    }
                }
            }


            if (bucketIds != null && bucketIds.Count > 0)
            {
                foreach (int bucket in bucketIds)
                {
                    // Each flag is written under the table's SyncRoot because the table belongs to
                    // the parent module and is shared with it.
                    lock (_parent._bucketStateTxfrStatus.SyncRoot)
                        _parent._bucketStateTxfrStatus[bucket] = true;
                }


                // A first bucket different from the last one served is logged, recorded in
                // _currentBucket and fetched. Only the first bucket of the list is ever fetched.
                if (_currentBucket != (int)bucketIds[0])
                {
                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info("ModuleStateTxfrCorresponder.TxfrBucket",
                            "bucketid : " + bucketIds[0] + " exptxfrId : " + expectedTxfrId);
                    _currentBucket = (int)bucketIds[0];
                    return _lastStateTrxferInfo = _parent.GetData(_currentBucket, chunck, stream, _clientNode,
                        _actualTransferType == 1);
                }

                if (_cacheContext.NCacheLog.IsInfoEnabled)
                    _cacheContext.NCacheLog.Info("ModuleStateTxfrCorresponder.TxfrBucket",
                        "bucketid : " + bucketIds[0] + " exptxfrId : " + expectedTxfrId);
            }
            else
            {
                // An empty or null list, or one emptied by the ownership check, yields an empty
                // HashVector result of type CacheItems, without calling GetData.
                return new StateTxfrInfo(new HashVector(), true, 0, null,
                    Caching.Topologies.Clustered.DataType.CacheItems);
            }

            // Same first bucket as the previous call: GetData is called again for it with the
            // given chunk.
            _lastStateTrxferInfo = _parent.GetData(_currentBucket, chunck, stream, _clientNode,
                _actualTransferType == 1);
            return _lastStateTrxferInfo;
        }


        /// <summary>
        /// Reads no buckets; it returns an empty LoggedOperations result carrying 100L and the
        /// shared stream.
        /// </summary>
        protected virtual StateTxfrInfo GetLoggedData(ArrayList bucketIds)
        {
            return new StateTxfrInfo(new HashVector(), true, 100L, stream,
                Caching.Topologies.Clustered.DataType.LoggedOperations);
        }

        public void Dispose()
        {
        }
    }
}
