/*
 * Start, Stop and Dispose each forward to the scheduler given to the constructor, so disposing
 * this object also disposes that scheduler.
 */
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>Runs the bridge's periodic history tasks on its scheduler while the bridge runs.</summary>
    internal class BridgeOperationsHistoryMgr : System.IDisposable
    {
        private readonly ILogger _ncacheLog;
        private readonly TimeScheduler _scheduler;

        /// <summary>
        /// Neither argument is checked for null. A null scheduler fails at the first call to Start,
        /// Stop or Dispose.
        /// </summary>
        public BridgeOperationsHistoryMgr(ILogger ncacheLog, TimeScheduler scheduler)
        {
            _ncacheLog = ncacheLog;
            _scheduler = scheduler;
        }

        public void Start()
        {
            _scheduler.Start();
        }

        public void Stop()
        {
            _scheduler.Stop();
        }

        public void Dispose()
        {
            _scheduler.Dispose();
        }
    }
}
