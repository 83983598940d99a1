using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// A loader message between the servers of a cluster: the dataset distribution map, or the
    /// refresher jobs that are ready to run.
    /// </summary>
    [Serializable]
    public class CacheLoaderOperation
    {
        public MessageType LoaderType { get; set; }

        public Dictionary<string, LoaderDistInfo> TagDistMap { get; set; } = new Dictionary<string, LoaderDistInfo>();

        public Dictionary<string, LoaderRefresherDatasetJob> ReadyJobsMap { get; set; }
    }
}
