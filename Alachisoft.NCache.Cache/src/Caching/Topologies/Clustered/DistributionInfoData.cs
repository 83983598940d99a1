using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What changed in the cluster that asks for a new distribution.</summary>
    public enum ClusterActivity
    {
        None,
        Start,
        Stop,
        BalanceSet
    }

    /// <summary>A change of the cluster (a node joins, leaves or asks to be balanced) with the node it concerns.</summary>
    public class DistributionInfoData
    {
        public DistributionInfoData(ClusterActivity clustActivity, PartNodeInfo affectedNode)
        {
            ClustActivity = clustActivity;
            AffectedNode = affectedNode;
        }

        public ClusterActivity ClustActivity { get; set; }

        public PartNodeInfo AffectedNode { get; set; }

        /// <summary>The node leaves or comes back for maintenance: its buckets wait for it.</summary>
        public bool IsUnderMaintenance { get; set; }

        public override string ToString()
        {
            return ClustActivity + " " + AffectedNode + (IsUnderMaintenance ? " under maintenance" : string.Empty);
        }
    }
}
