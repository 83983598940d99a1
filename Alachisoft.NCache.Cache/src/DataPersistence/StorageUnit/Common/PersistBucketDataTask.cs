using System.Diagnostics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using System.Diagnostics.Tracing;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Threading.AsyncProcessor;


namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// Represents a task which tell to a cache to persist particular bucket data to disk
    /// </summary>
    internal class PersistBucketDataTask : IAsyncTask
    {
        /// <summary>
        /// Represents the task which persists the bucket data.
        /// </summary>
        private Task _task;

        public PersistBucketDataTask(Task task)
        {
            _task = task;
        }

        public void Process()
        {
            _task?.RunSynchronously();
        }
    }
}
