/*
 * Tracks, for one bucket, how many operations have been enqueued, and turns them into queue marks
 * and commit sync tokens. OnQueueEnqueue issues a new mark every configured number of operations.
 * OnSuccessfulBatchApplied turns the latest pending mark into a token after a batch lands.
 * GeneratePeriodicSyncToken creates a mark and a token itself when the queue has drained but some
 * operations have no mark. The counter, _lastQueueMark and the stopwatch are shared under
 * _syncRoot. Each mark yields at most one token, because generating the token clears the mark.
 */
using Alachisoft.NCache.Common.Logger;
using System.Diagnostics;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.Common.Util;
using System.Threading;
using Alachisoft.NCache.DataPersistence.StorageUnit;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    /// <summary>
    /// This is a thread class that accumulates processResults and sends commit sync tokens when required
    /// </summary>
    internal class SyncBucketQueueTransmitter : ISyncBucketQueueTransmitter
    {
        #region Private members

        private int _bucketId;

        private IDataPersistenceObserver _persistenceObserver;

        private IBucketPersistenceHandler _bucketPersistenceHandler;
        private ILogger _logger;
        /// <summary>
        /// Interlocked.Increment runs before the value is used, so the first mark gets
        /// long.MinValue + 1 and ids rise from there.
        /// </summary>
        private long _id = long.MinValue;

        /// <summary>
        /// Number of operations before generating a QueueMarker
        /// </summary>
        private int _generateQueueMarkCount =
            ServiceConfiguration.PersistenceGenQueueMarkerOpsCount;

        private long _operationsSinceLastQueueMark = 0;

        private object _syncRoot = new object();
        /// <summary>
        /// The newest mark not yet turned into a token; it becomes null as soon as a token is
        /// generated from it.
        /// </summary>
        private PersistenceQueueMark _lastQueueMark;
        private int _generatePeriodicSyncTokenInterval = ServiceConfiguration.GeneratePeriodicSyncTokenInterval;
        /// <summary>
        /// Started in the constructor and restarted after each successful batch, it measures the
        /// time since the last batch token for the periodic check.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();

        #endregion

        public SyncBucketQueueTransmitter(int bucketId, IDataPersistenceObserver persistenceObserver, IBucketPersistenceHandler bucketDataPersister, ILogger logger)
        {
            _bucketId = bucketId;
            _persistenceObserver = persistenceObserver;
            _bucketPersistenceHandler = bucketDataPersister;
            _stopwatch.Start();

            _logger = logger;
        }

        public void OnQueueEnqueue(out PersistenceQueueMark queueMark)
        {
            lock (_syncRoot)
            {
                queueMark = null;
                _operationsSinceLastQueueMark++;
                // With a count of 100, the 100th enqueue since the last mark returns a mark and
                // resets the counter to zero; the other 99 return null.
                if (_operationsSinceLastQueueMark >= _generateQueueMarkCount)
                {
                    queueMark = GenerateQueueMark();
                    if (_logger != null && _logger.IsInfoEnabled)
                    {
                        _logger.Info("OnQueueEnqueue", $"Bucket: {_bucketId}, queuemark sent.");
                    }
                }
            }
        }

        public void OnBucketReceived(long itemsInQueue)
        {
            lock (_syncRoot)
            {
                // Replaces the counter with the number of items already queued for a received
                // bucket, so those items count toward the next mark.
                _operationsSinceLastQueueMark = itemsInQueue;
            }
        }

        public void OnSuccessfulBatchApplied(out IPQueueSyncToken syncToken)
        {
            lock (_syncRoot)
            {
                // The token is null when no mark was generated since the last token; the stopwatch
                // restarts either way.
                syncToken = GenerateQueueSyncToken();
                _stopwatch.Restart();
            }
        }

        public void GeneratePeriodicSyncToken()
        {
            lock (_syncRoot)
            {
                var persistenceQueueCount = _bucketPersistenceHandler.PersistenceQueueCount;
                // Continues only when the queue is empty, no resume is pending, the interval has
                // passed since the last batch token, and some operations have no mark yet.
                if (persistenceQueueCount == 0)
                {
                    if (_bucketPersistenceHandler.PersistenceState == PersistenceThreadState.PersistenceResumeRequested) return;
                    if (_stopwatch.ElapsedMilliseconds < _generatePeriodicSyncTokenInterval) return;
                    if (_operationsSinceLastQueueMark > 0)
                    {
                        // The returned mark is discarded here; the token on the next lines is
                        // built from it through _lastQueueMark.
                        GenerateQueueMark();
                        AggregateSyncToken aggregateSyncToken = new AggregateSyncToken();
                        var syncToken = GenerateQueueSyncToken();
                        if (syncToken != null)
                        {
                            syncToken.IsPeriodic = true;
                            aggregateSyncToken.CommitTokens.Add(syncToken);
                            // The observer receives an aggregate holding this single periodic
                            // token; with no observer the token is dropped, although the mark is
                            // already used up.
                            _persistenceObserver?.EnqueueSyncToken(aggregateSyncToken);
                            if (_logger != null && _logger.IsInfoEnabled)
                            {
                                _logger.Info("GeneratePeriodicSyncToken", $"Bucket: {_bucketId}, periodic sync token sent: {syncToken.QueueMark.Id}.");
                            }
                        }
                    }
                }
            }
        }

        #region Private methods
        /// <remarks>Call locked</remarks>
        private PersistenceQueueMark GenerateQueueMark()
        {
            // Resetting the counter makes the next threshold count start from this mark.
            PersistenceQueueMark persistenceQueueMark = new PersistenceQueueMark(_bucketId, Interlocked.Increment(ref _id));
            _lastQueueMark = persistenceQueueMark;
            _operationsSinceLastQueueMark = 0;
            return persistenceQueueMark;
        }

        private IPQueueSyncToken GenerateQueueSyncToken()
        {
            IPQueueSyncToken queueSyncToken = null;

            if (_lastQueueMark != null)
            {
                // The token holds a clone, so later changes to the stored mark do not reach it.
                // Clearing _lastQueueMark stops one mark from producing two tokens.
                queueSyncToken = new QueueSyncToken(_bucketId, _lastQueueMark.Clone() as PersistenceQueueMark);
                _lastQueueMark = null;
                if (_logger != null && _logger.IsInfoEnabled)
                {
                    _logger.Info("OnSuccessfulBatchApplied", $"Bucket: {_bucketId}, commit sync token sent." +
                        $"SyncTokenId : {queueSyncToken.BucketId}");
                }
            }
            
            return queueSyncToken;
        }
        #endregion
    }
}
