/*
 * Periodic scheduler task that, on each run, asks its storage logic unit to refresh persistence
 * counter values, repeating at a fixed interval that defaults to 5000.
 */
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Task = Alachisoft.NCache.Common.Threading.TimeScheduler.Task;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    /// <summary>
    /// Task is responsible to periodically invoke Persistence Statistic Update.
    /// </summary>
    class PersistenceCounterPublisherTask : Task
    {
        private IStorageLogicUnit _parent;
        private long _interval;

        internal PersistenceCounterPublisherTask(IStorageLogicUnit dataPersistence, long interval = 5000)
        {
            _parent = dataPersistence;
            _interval = interval;
        }

        bool Task.IsCancelled()
        {
            lock (this)
            {
                // Reports cancelled only when constructed with a null unit, since this class never
                // reassigns _parent.
                return _parent == null;
            }
        }

        long Task.GetNextInterval()
        {
            return _interval;
        }

        void Task.Run()
        {
            if (_parent != null)
            {
                _parent.SetPersistenceCounterValues();
            }
        }
    }
}
