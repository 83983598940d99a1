using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    /// <summary>
    /// A node's side of split detection and merging, local or reached remotely.
    /// </summary>
    public interface IClusterSplitManager
    {
        Address Address { get; }

        double WeightedScore { get; }

        /// <summary>The members of this node's cluster-split, its coordinator first.</summary>
        IList<Address> Members { get; }

        bool HasHealthyCacheCluster { get; }

        /// <summary>True while the merge under this lock still holds this node's lock.</summary>
        bool ProcessPing(MergeLock lockInst);

        /// <summary>Restarts this node's cache, so that it joins the cluster again.</summary>
        bool Restart(MergeLock lockInst);

        bool PerformMergeFeasibilityChecks(IEnumerable members, bool isServerToServerTlsEnabled);

        bool ProcessMergeJudgment(MergeJudgment judgment, string source, OperationType operation);

        bool AcqurieClusterMergeLock(MergeLock lockInst, string source);

        bool ReleaseClusterMergeLock(MergeLock lockInst, string source);
    }
}
