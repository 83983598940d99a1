using System.Collections;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal abstract partial class PartitionOfReplicasCacheBase
    {
        /// <summary>This member and its replica: the servers of its sub-cluster, which serve its buckets while it is in maintenance.</summary>
        protected ArrayList GetNodeAndMirrorAddress()
        {
            return (ArrayList)CurrentSubCluster.Servers.Clone();
        }
    }
}
