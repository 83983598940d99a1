/*
 * Chooses the delay between persistence batches. It returns a normal interval in milliseconds, and
 * switches to a longer failover interval, given in seconds, once enough batches in a row have
 * failed. OnBatchApplied counts failures atomically and resets the count on any batch without
 * exceptions. BatchInterval reads the count on each call.
 */
using Alachisoft.NCache.DataPersistence.StorageUnit;
using System.Threading;
using System.Collections.Generic;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceBatch
{
    /// <summary>
    /// Gets the persistence batch interval for a given cluster deployment
    /// </summary>
    internal class BatchIntervalHandler : IBatchIntervalHandler
    {
        private int _batchInterval = 1000;

        private int _failoverRetries = 3;
        private int _failoverBatchInterval = 60;
        private long _currentBatchFailures;

        public int BatchInterval
        {
            get
            {
                // With the defaults, three failed batches in a row give 60 * 1000 = 60000 ms until
                // a successful batch resets the count to zero.
                if (_currentBatchFailures >= _failoverRetries)
                {
                    return _failoverBatchInterval * 1000;
                }

                return _batchInterval;
            }
        }

        public BatchIntervalHandler(PersistenceConfiguration persistenceConfiguration)
        {
            // A null configuration keeps the defaults: 1000 ms, 3 retries and 60 s.
            if (persistenceConfiguration != null)
            {
                _batchInterval = persistenceConfiguration.PersistenceOperationSetting.BatchInterval;
                _failoverRetries = persistenceConfiguration.PersistenceOperationSetting.BatchFailoverRetries;
                _failoverBatchInterval = persistenceConfiguration.PersistenceOperationSetting.FailoverInterval;
            }
        }

        public void OnBatchApplied(IList<System.Exception> exceptions)
        {
            if (exceptions != null && exceptions.Count > 0)
            {
                // A null or empty exception list counts as success and resets the count in the
                // else branch.
                Interlocked.Increment(ref _currentBatchFailures);
            }
            else
            {
                Interlocked.Exchange(ref _currentBatchFailures, 0);
            }
        }
    }
}
