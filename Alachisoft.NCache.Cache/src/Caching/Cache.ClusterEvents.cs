using System.Collections;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Tells the listeners registered on a task, through the clients' side of the cache, that the task called back.</summary>
    public delegate void TaskCallback(string taskId, IList listeners, EventContext eventContext);

    /// <summary>Tells the clients that the cache, the passive target of its bridge until now, became the active one.</summary>
    public delegate void CacheBecomeActiveCallback(string cacheName, EventContext eventContext);

    public partial class Cache
    {
        public event TaskCallback TaskCallback;

        public event CacheBecomeActiveCallback CacheBecomeActive;

        internal void OnCacheBecomeActive()
        {
            CacheBecomeActiveCallback handler = CacheBecomeActive;
            if (handler != null)
                handler(Name, new EventContext());
        }

        internal void OnTaskCallback(string taskId, IList listeners, EventContext eventContext)
        {
            TaskCallback handler = TaskCallback;
            if (handler != null)
                handler(taskId, listeners, eventContext);
        }
    }
}
