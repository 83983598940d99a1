using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// A cache's startup loader and refresher: runs the datasets queued to it through the user's
    /// loader, in the cache's process or in the loader service.
    /// </summary>
    public interface ICacheStartupLoader : IDisposable
    {
        event EventHandler OnLoaderTaskCompleted;

        bool IsCacheloaderEnabled { get; }

        bool IsCacheLoaderRunning { get; set; }

        bool IsCacheLoaderTaskCompleted { get; }

        LoaderStatusInfo TaskCompletedStatus { get; }

        /// <summary>Queues datasets to load (<paramref name="inLoaderContext"/>) or refresh; the names queued.</summary>
        IList<string> LoadNewDatasets(IDictionary<string, LoaderRefresherDatasetJob> newJobs, bool inLoaderContext);

        void OnTagLoadingTaskCompleted(LoaderStatus loaderStatus, string tag, object userContext);

        /// <summary>The datasets the user's loader asks to refresh now or at their next time of day.</summary>
        IDictionary<string, RefreshPreference> GetRefreshedDatasets();

        void Start();

        void Stop();
    }
}
