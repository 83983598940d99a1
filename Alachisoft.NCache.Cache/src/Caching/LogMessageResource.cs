/*
 * Defines the phase bit values and the message texts that split-brain detection and cluster-merge
 * code writes to its logs. The Logger keeps a BitSet of phases already alerted for each peer
 * address, and tests and marks a phase through the LoggingPhaseConstant value passed to it.
 * LogMessageResource groups its texts by merge stage: feasibility, lock acquisition and release,
 * sending and replicating the judgment, winner and loser tasks, operational mode changes, and
 * request handling. In the Logger, the ForEmailAlert texts are formatted with the cache name and
 * followed by the winner and loser member lists.
 */
using System.Linq;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Phase flags are used as bits in a per-peer BitSet. None, Detection, Starting and Successful
    /// each own one bit.
    /// </summary>
    internal class LoggingPhaseConstant
    {
        /// <summary>
        /// Failure is 0x10, a separate bit from Detection and Successful.
        /// Marking failure for a peer therefore sets only its own bit in the set.
        /// </summary>
        internal const byte None = 0x1,
            Detection = 0x2,
            Starting = 0x4,
            Successful = 0x8,
            failure = 0x10;
    }

    /// <summary>
    /// Message texts for the split-brain and merge logs. Entries with {0} or {1} are passed through
    /// string.Format, so the placeholder count must match the argument count at each call site, or
    /// a FormatException is raised.
    /// </summary>
    internal class LogMessageResource
    {
        /// <summary>
        /// Takes one argument, the coordinator of the other split. The two post-feasibility texts
        /// below take the same single argument.
        /// </summary>
        internal const string PreMergeFeasibilityMsg = "Performing merge-feasibility for split with coordinator: {0}";
        internal const string PostFeasibilityFailureMsg = "Cluster-merge is not feasible for the split with coordinator: {0}";
        internal const string PostFeasibilitySuccessMsg = "Cluster-merge is feasible for the split with coordinator: {0}. Advancing...";

        /// <summary>
        /// Has no placeholder. If string.Format is given extra arguments, it ignores them and
        /// leaves this text unchanged.
        /// </summary>
        internal const string LocksAquireFailureMsg = "Could not acquire both own and other cluster-merge locks. Skipping merge-initiation for the split.";
        internal const string SendJudgmentFailureMsg = "Problem occurred in getting the cluster-merge judgment processed. Skipping merge-initiation for the split.";

        /// <summary>
        /// Has no placeholder, like the other lock and judgment texts that name no coordinator.
        /// </summary>
        internal const string LocksAquireSuccessMsg = "Both locks successfully acquired, proceeding to make 'Winner' cluster-split judgment.";
        internal const string SendJudgmentOwnMsg = "Sending the cluster-merge judgment to own Cluster-Split-Manager.";
        /// <summary>
        /// Needs the other coordinator as its single argument. The own-manager text above takes
        /// none.
        /// </summary>
        internal const string SendJudgmentOtherMsg = "Sending the cluster-merge judgment to Cluster-Split-Manager of other coordinator: {0}.";

        internal const string SendRevertJudgmentOwnMsg = "Sending release judgment call to own Cluster-Split-Manager.";
        /// <summary>
        /// Takes one argument, the other coordinator. It pairs with the argument-free own-manager
        /// release text above it.
        /// </summary>
        internal const string SendRevertJudgmentOtherMsg = "Sending release judgment call to Cluster-Split-Manager of other coordinator: {0}.";

        /// <summary>
        /// {0} receives the error text. The lock-acquisition text below uses the same
        /// single-argument form.
        /// </summary>
        internal const string AcceptJudgmentProbMsg = "Problem occurred while sending judgment to Cluster-Split-Managers. Error: {0}";
        internal const string TakeLockProbMsg = "Problem occurred during cluster-merge lock acquisition of own and other coordinator's Cluster-Split-Managers. Error: {0}";

        internal const string TakeOwnLockMsg = "Acquiring own Cluster-Split-Manager's cluster-merge lock.";
        /// <summary>
        /// Takes the other coordinator as its only argument. The own-lock and release texts around
        /// it take none.
        /// </summary>
        internal const string TakeOtherLockMsg = "Acquiring cluster-merge lock of Cluster-Split-Manager of other coordinator: {0}.";
        internal const string TakeReleaseLockMsg = "Releasing cluster-merge lock of own Cluster-Split-Manager due to an error's occurrence.";

        internal const string ReleaseOwnLockMsg = "Releasing cluster-merge lock of own Cluster-Split-Manager.";
        /// <summary>
        /// Has no placeholder, so the other coordinator is not named in this release text or in its
        /// failure counterpart.
        /// </summary>
        internal const string ReleaseOtherLockMsg = "Releasing cluster-merge lock of Cluster-Split-Manager of other coordinator.";
        internal const string ReleaseOwnLockFailureMsg = "Could not release cluster-merge lock of own Cluster-Split-Manager.";
        internal const string ReleaseOtherFailureLockMsg = "Could not release cluster-merge lock of Cluster-Split-Manager of other coordinator.";

        /// <summary>
        /// Needs two arguments in order: the coordinator fills {0} and the error fills {1}.
        /// Swapping them puts the error where the coordinator should appear.
        /// </summary>
        internal const string InitiateMergeFailureMsg = "Problem occurred while initiating cluster-merge with Cluster-Split-Manager of the coordinator : {0}. Error: {1}";

        internal const string OwnScoreProblem = "Could not fetch weighted-score from own Cluster-Split-Manager.";
        /// <summary>
        /// Takes one argument, the other coordinator. The own-score text above it has no
        /// placeholder.
        /// </summary>
        internal const string OtherScoreProblem = "Could not fetch weighted-score from Cluster-Split-Manager of other coordinator : {0}.";
        /// <summary>
        /// The trailing " :" comes after {0}, so it is printed right after the error text.
        /// </summary>
        internal const string ScoreCalculationProblem = "Problem occur during calculation of weighted-score. Error: {0} :";

        /// <summary>
        /// {0} names the local cluster reported as unhealthy. The unconfigured-members text below
        /// takes no argument.
        /// </summary>
        internal const string ClusterHealtProblem = "The local cluster {0} is in unhealthy state. Can not proceed discovery of cluster-splits.";
        internal const string ConfigureMemberProblem = "Unconfigured members are detected in running state. Can not perform discovery of cluster-splits.";

        internal const string PerformFeasibilityProblem = "Problem occurred while performing merge feasibility . Error: {0}";
        /// <summary>
        /// Takes only the error, the same as the feasibility and initiator problem texts beside it.
        /// </summary>
        internal const string PerformDiscoveryProblem = "Problem occurred while performing Cluster split discovery . Error: {0}";
        internal const string MergeInitiaterProblem = "Problem occurred in split merge initiator phase. Error: {0}";

        /// <summary>
        /// Abort and interrupt stops of the consolidator thread get separate argument-free texts,
        /// so the log shows which of the two ended it.
        /// </summary>
        internal const string ConsolidatorStoppingAbort = "Cluster-Split-Consolidator Thread has been aborted.";
        internal const string ConsolidatorStoppinginterrupt = "Cluster-Split-Consolidator Thread has been interrupted.";

        internal const string ConsolidatorProblem = "Problem occurred in cluster-merge phase of Cluster-Split-Consolidator. Error: {0}";

        /// <summary>
        /// {0} is the lock-id of the judgment. The release request below uses the same single
        /// argument.
        /// </summary>
        internal const string MergeJudgmentAcceptRequest = "A cluster-merge judgment with lock-id: {0} is requested to be accepted.";
        internal const string MergeJudgmentDiscardRequest = "A cluster-merge judgment with lock-id: {0} is requested to be released.";
        /// <summary>
        /// Has no placeholder, so the mismatching lock-ids do not appear in this entry.
        /// </summary>
        internal const string MergeLockMismatchProblem = "Could not process the cluster-merge judgment due to merge-lock mismatch.";
        internal const string ReplicateMergeJudgment = "Replicating the cluster-merge judgment to all Cluster-Split-Manager(s) of member(s) in the cluster-split.";
        /// <summary>
        /// Takes only the error. The announcement text above it takes none.
        /// </summary>
        internal const string ReplicateMergeJudgmentProblem = "Could not replicate the cluster-merge judgment within the cluster-split. Error: {0}";

        internal const string DiscardingMergeJudgment = "Releasing the cluster-merge judgment from Cluster-Split-Manager(s) of all members(s) in the own cluster-split.";
        internal const string DiscardingMergeJudgmentProblem = "Problem occurred while releasing the cluster-merge judgment from Cluster-Split-Manager(s) of all members(s) in the cluster-split.";

        internal const string AcceptMergeJudgmentProblem = "Problem occurred while accepting cluster-merge judgment by the Cluster-Split-Consolidator module. Error: {0}";
        /// <summary>
        /// Takes the error as {0}, like the accept counterpart above.
        /// </summary>
        internal const string DiscardMergeJudgmentProblem = "Problem occurred while releasing cluster-merge judgment from the Cluster-Split-Consolidator module. Error: {0}";

        internal const string WinnerSplitTask = "Initiating the 'Winner' cluster-split task.";
        internal const string RestartingLoserSplitNode = "Restarting the node: {0} from the 'Loser' cluster-split.";
        /// <summary>
        /// Takes only the node. The variant below adds the error as a second argument, {1}.
        /// </summary>
        internal const string RestartLoserSplitNodeFailure = "Fail to Restart the node: {0} from the 'Loser' cluster-split.";
        /// <summary>
        /// Needs two arguments in order: the node, then the error.
        /// </summary>
        internal const string RestartLoserSplitNodeProblem = "Fail to Restart the node: {0} from the 'Loser' cluster-split. Error: {1}";
        internal const string RestartedLoserSplitNode = "Restarted the node: {0} successfully from the 'Loser' cluster-split.";
        internal const string LoserSplitTask = "Initiating the 'Loser' cluster-split task.";

        internal const string OfflineOperationMode = "Changing the operational mode to 'Off-line' of all nodes in own cluster-split.";
        /// <summary>
        /// {0} receives the error. The announcement text above it takes no argument.
        /// </summary>
        internal const string OfflineOperationModeProblem = "Could not set 'Off-line' operational mode within the sub-cluster. Error: {0}";

        internal const string OnlineOperationMode = "Reseting the operational mode back to 'On-line' in all nodes in the loser cluster-split.";
        /// <summary>
        /// Has no placeholder, like the plain online-mode text above. It states that a ping failure
        /// caused the reset.
        /// </summary>
        internal const string OnlineOperationModePingFialure = "Due to failure of ping command, Reseting the operational mode back to 'On-line' in all nodes in the loser cluster-split.";

        internal const string MergeProcessInitiated = "Trying to initiate cluster-merge process for the cluster-split(s).";
        internal const string MergeInitiateSuccessMsg = "Cluster-merge successfully initiated.";

        #region ---------------------- Email Alert And Cache Log ----------------------
        /// <summary>
        /// The two "locally" texts go to the cache log, while the ForEmailAlert ones below go into
        /// alerts and are formatted with the cache name.
        /// </summary>
        internal const string MergeProcessCompleted = "Cluster-merge process completed, locally.";
        /// <summary>
        /// LogForProcessComplete writes this text to the cache log for a Failure status, as an
        /// Error entry. With no placeholder, the cache name appears only in the alert text.
        /// </summary>
        internal const string MergeProcessFialed = "Cluster-merge process failed, locally.";

        /// <summary>
        /// LogForProcessStarts formats this with the cache name. The winner and loser member lists
        /// follow it, each on its own line.
        /// </summary>
        internal const string MergeProcessStartsForEmailAlert = "Cluster-merge process started for the following splits in cache {0}.";
        /// <summary>
        /// LogForProcessComplete uses this for a Success status. The Successful phase is marked
        /// before the peer's whole entry is removed.
        /// </summary>
        internal const string MergeProcessCompletedForEmailAlert = "Cluster-merge process completed for the following splits in cache {0}.";
        /// <summary>
        /// This is the text e-mailed on failure. The cache-log text above it carries no
        /// placeholder.
        /// </summary>
        internal const string MergeProcessFailureForEmailAlert = "Cluster-merge process failed for the following splits in cache {0}. For more details about the failure, please refer to cache logs ";

        #endregion


        /// <summary>
        /// Needs two arguments in order: the merge lock-id fills {0} and the error fills {1}.
        /// </summary>
        internal const string WinnerActivityProblem = "Problem occurred trying to perform winning-activity of cluster-merge lock: {0}, Error: {1}";
        /// <summary>
        /// Takes the pinged node first and the error second.
        /// </summary>
        internal const string ProcessPingProblem = "Problem occurred while trying to ping node: {0}, Error: {1}";
        internal const string OnlineOperationModeProblem = "Problem occurred while trying to set own cluster back 'On-line'. Error: {0}";

        /// <summary>
        /// Needs two arguments in order, like the winner text: the merge lock-id, then the error.
        /// </summary>
        internal const string LoserActivityProblem = "Problem occurred trying to perform losing-activity of merge-Lock: {0}, Error: {1}";

        internal const string ConsolidatorAcceptProblem = "Problem occurred while accepting cluster-merge judgment, Error: {0}";
        internal const string ConsolidatorRevertProblem = "Problem occurred while releasing cluster-merge judgment, Error: {0}";
        /// <summary>
        /// Each request-handling problem text from here through the replication one takes only the
        /// error as {0}.
        /// </summary>
        internal const string RestartRequestProblem = "Problem occurred while processing restart request, Error: {0}";
        internal const string PingRequestProblem = "Problem occurred while processing ping request, Error: {0}";
        internal const string MergeJudgmentRequestProblem = "Problem occurred while processing cluster-merge judgment, Error: {0}";
        internal const string AcqurieMergeLockRequestProblem = "Problem occurred while processing acquire merge-lock request, Error: {0}";
        internal const string ReleaseMergeLockRequestProblem = "Problem occurred while processing release merge-lock request, Error: {0}";
        internal const string MergeFeasibilityRequestProblem = "Problem occurred while processing cluster-split merge-feasibility request, Error: {0}";
        internal const string ReplicateJudgmenttRequestProblem = "Problem occurred while processing replication request of cluster-merge judgment, Error: {0}";

        /// <summary>
        /// {0} receives the lock-id of the arriving acquire request. The release text below takes
        /// the same argument.
        /// </summary>
        internal const string AcquireMergeLockRequestMsg = "A cluster-merge lock acquire request with lock-id: {0} has arrived.";
        internal const string ReleaseMergeLockRequestMsg = "A cluster-merge lock release request against lock-id: {0} has arrived.";

        /// <summary>
        /// Has no placeholder. It reports a restart of the local node when every other member is
        /// unhealthy.
        /// </summary>
        internal const string AllOtherSplitsAreUnhealthy= "All the members in the cache-cluster are in 'unhealthy' state and own connection is feasible with own replica. Therefore restarting ownself.";
        internal const string ProcessingPing = "Trying to Ping node: {0}";
        /// <summary>
        /// {0} is the node that is left running because it is already in the winning partition.
        /// </summary>
        internal const string NodeAlreadyInWinningPartition = "The node {0} is already in winning partition. It will not be restarted";
        internal const string RecoveryNotEnabled = "Split-brain auto-recovery is not enabled";
        /// <summary>
        /// Takes the lock-id of the judgment whose cancellation was already requested.
        /// </summary>
        internal const string CancellationTokenRequested = "A cancellation token is already requested against judgment with lock-id: {0}.";



    }
}
