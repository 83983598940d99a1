/*
 * Base for tasks run by PollingManager. Execute wraps the subclass's CollectStats, writes any
 * escaping exception to the console and always clears Busy, which the manager set before queueing,
 * so the task can be scheduled again.
 */
using System;

namespace Alachisoft.NCMonitor.Components.Model
{
    public abstract class PollableStatsCollectorBase : IDisposable
    {

        public bool Disposed { get; set; }

        private bool _isBusy;
        private string _taskId;
        public virtual void Initialize()
        {

        }
        public void Execute()
        {
            try
            {
                CollectStats();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
            }
            finally
            {
                Busy = false;
            }
        }
        protected abstract void CollectStats();
        /// <summary>
        /// PollingManager removes a task from its table once this returns true.
        /// </summary>
        public virtual bool IsCancelled { get { return false; } }
        public string TaskId
        {
            get { return _taskId; }
            set { _taskId = value; }
        }
        public bool Busy
        {
            get { return _isBusy; }
            set { _isBusy = value; }
        }
        #region IDisposable Members

        public virtual void Dispose()
        {
        }

        #endregion
    }
}
