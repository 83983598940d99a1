/*
 * A scheduler task that asks a caching module to update its counters, once per interval, until the
 * task is cancelled.
 */
using Alachisoft.NCache.Extensibility.Module;
using Task = Alachisoft.NCache.Common.Threading.TimeScheduler.Task;

namespace Alachisoft.NCache.Cache.Extensibility.Statistics
{
    /// <summary>
    /// Periodically lets a caching module refresh its counters; it runs until the cache's scheduler stops.
    /// </summary>
    class CachingModuleCounterPublisherTask : Task
    {
        private CachingModule _module;
        private long _interval;

        internal CachingModuleCounterPublisherTask(CachingModule module, long interval = 5000)
        {
            _module = module;
            _interval = interval;
        }

        /// <summary>
        /// The task counts as cancelled once the module reference is null.
        /// </summary>
        bool Task.IsCancelled()
        {
            lock (this)
            {
                return _module == null;
            }
        }

        /// <summary>
        /// The interval never changes; it defaults to 5000.
        /// </summary>
        long Task.GetNextInterval()
        {
            return _interval;
        }

        void Task.Run()
        {
            // Copying the field to a local first means the null check and the call use the same
            // reference.
            CachingModule module = _module;
            if (module != null)
                module.UpdateModuleCounters();
        }
    }
}
