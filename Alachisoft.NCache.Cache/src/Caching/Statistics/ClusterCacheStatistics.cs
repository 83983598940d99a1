using System;
using System.Collections;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The statistics of a clustered cache: a cache's own, with the nodes of its cluster.</summary>
    [Serializable]
    public partial class ClusterCacheStatistics : CacheStatistics
    {
        private ArrayList _nodes = new ArrayList();

        public ArrayList Nodes
        {
            get { return _nodes; }
            set { _nodes = value; }
        }

        /// <summary>The topology's class name, e.g. "partitioned-replicas-server".</summary>
        public string ClassName { get; set; }
    }
}
