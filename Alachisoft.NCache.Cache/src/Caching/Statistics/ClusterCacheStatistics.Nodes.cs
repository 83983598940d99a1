using System;
using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>The members of a partitioned cluster by partition, and the data groups each partition keeps.</summary>
    public partial class ClusterCacheStatistics : ICloneable
    {
        /// <summary>This member's own entry of <see cref="Nodes"/>.</summary>
        public NodeInfo LocalNode { get; set; }

        /// <summary>Partition name (lower case) to the addresses of its members.</summary>
        public Hashtable SubgroupNodes { get; set; }

        /// <summary>Data group to a table of partition name to the addresses that keep the group.</summary>
        public Hashtable PartitionsHavingDatagroup { get; set; } = new Hashtable();

        /// <summary>Partition name to the data groups it keeps.</summary>
        public Hashtable DatagroupsAtPartition { get; set; } = new Hashtable();

        /// <summary>The data groups kept anywhere in the cluster.</summary>
        public ArrayList ClusterDataAffinity { get; set; } = new ArrayList();

        /// <summary>The entry of <see cref="Nodes"/> for the member at <paramref name="address"/>, or null.</summary>
        public NodeInfo GetNode(Address address)
        {
            lock (Nodes.SyncRoot)
            {
                foreach (NodeInfo node in Nodes)
                    if (node.Address.CompareTo(address) == 0) return node;
            }
            return null;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
