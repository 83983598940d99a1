using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Runtime.CacheLoader
{
    /// <summary>
    /// Loads datasets into the cache when it starts, and refreshes them later.
    /// </summary>
    public interface ICacheLoader : IDisposable
    {
        void Init(IDictionary<string, string> parameters, string cacheName);

        object LoadDatasetOnStartup(string dataset);

        object RefreshDataset(string dataset, object userContext);

        IDictionary<string, RefreshPreference> GetDatasetsToRefresh(IDictionary<string, object> userContexts);
    }
}
