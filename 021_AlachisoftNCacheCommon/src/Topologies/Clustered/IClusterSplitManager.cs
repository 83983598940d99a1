using System.Collections;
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

        bool PerformMergeFeasibilityChecks(IEnumerable members, bool isServerToServerTlsEnabled);

        bool ProcessMergeJudgment(MergeJudgment judgment, string source, OperationType operation);

        bool AcqurieClusterMergeLock(MergeLock lockInst, string source);

        bool ReleaseClusterMergeLock(MergeLock lockInst, string source);
    }
}
