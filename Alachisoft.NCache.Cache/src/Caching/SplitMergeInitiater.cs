/*
 * Runs a background loop that looks for other running partitions of the same cache outside the
 * local cluster and, when auto-recovery allows, drives a merge with one of them. Each round
 * compares the configured server list with the active local members, probes the leftover servers
 * for their member lists, and collects the separate splits they report. For each split it checks
 * merge feasibility in both directions, takes a merge lock on both coordinators' split managers,
 * picks a winner by weighted score, and sends that judgment to both sides for approval, undoing
 * locks or approvals when a later step fails. If the local cluster is unhealthy and every probed
 * split is unhealthy too, it may restart itself instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Common.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;
using System.Net;
using System.Collections;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common.FeatureUsageData;

namespace Alachisoft.NCache.Caching
{
    // Summary:
    //     Discovers cluster-splits and initiates their merge.
    internal class SplitMergeInitiater : IDisposable
    {
        // Summary:
        //     Name used as the source of log messages.
        private const string Name = "MergeInitiater";

        // Summary:
        //     Auto recovery is enabled or disabled.
        private readonly bool _isRecoveryEnabled;

        // Summary:
        //     Phase wait time for the initiator.
        private readonly int _discoveryInterval;

        // Summary:
        //     Name of this cache whose cluster splits are to be merged.
        private readonly string _cacheName;

        // Summary:
        //     This is the worker thread of this Initiator.
        private readonly Thread _worker;

        // Summary:
        //     Logger required for writing log messages to EvenLogMechanism.
        private readonly Logger _logger;

        // Summary:
        //     Locker required for getting lock at other cluster-splits.
        private readonly Locker _locker;

        // Summary:
        //     Cache Renderer to view req details
        private readonly CacheRenderer _render;

        // Summary:
        //     Signalled when this instance is disposed.
        private readonly AutoResetEvent _disposingEvent;

        // Summary:
        //     Cluster-split-manager of own cluster.
        private readonly ClusterSplitManager _clusterSplitManager;

        // Summary:
        //     To communicate with tcp port.
        private readonly ClusterSplitComHandler _clusterComHandler;

        // Summary:
        //     Already reported to windows event viewer if this flag is set.
        private bool _isReportedToEvtVwr;


        // Summary:
        //     Constructor for SplitMergeInitiater.
        internal SplitMergeInitiater(ClusterSplitSetting configuration, string cacheName, CacheRenderer render, Logger logger, Locker locker, ClusterSplitComHandler comHandler, ClusterSplitManager container)
        {
            _render = render;
            _locker = locker;
            _logger = logger;
            _cacheName = cacheName;
            // Base wait between discovery rounds in milliseconds; Work adds a random amount to it
            // on every round.
            _discoveryInterval = configuration.GetMillSecondinterval;
            _isRecoveryEnabled = configuration.IsAutoRecoveryEnabled;
            _clusterComHandler = comHandler;
            _clusterSplitManager = container;
            // Starts unsignalled; Dispose sets it, which makes the next wait in Work return true
            // and ends the loop.
            _disposingEvent = new AutoResetEvent(false);
            // Created here but not started; Initialize starts it. As a background thread it does
            // not keep the process alive on its own.
            _worker = new Thread(Work)
            {
                Name = Name + ":Worker",
                IsBackground = true
            };
        }

        // Summary:
        //     Release the resources occupied by this disposable class.
        public void Dispose()
        {
            // Does not join or abort the worker: a round already running goes on to its end, and
            // the thread exits at its next wait.
            _disposingEvent.Set();
        }

        // Summary:
        //     Initializes and starts the process of the split-merge-initiater.
        internal void Initialize()
        {
            // Thread.Start throws if called a second time on the same thread, so Initialize can be
            // called only once per instance.
            _worker.Start();
            FeatureUsageCollector.Instance.GetFeature(FeatureEnum.ClusterSplitMerge, FeatureEnum.SplitBrainRecovery).UpdateUsageTime();
        }

        // Summary:
        //     Pulse every said time to get lock other splits if current is unhealthy.
        private void Work()
        {
            try
            {
                // Each wait is the configured interval plus a random 1000 to 19999 ms, since the
                // upper bound of Random.Next is exclusive; with a 60000 ms interval a wait lies
                // between 61000 and 79999 ms. WaitOne returns true once Dispose signals, which
                // exits the loop.
                while (!_disposingEvent.WaitOne(_discoveryInterval + new Random().Next(1000, 20000)))
                {
                    try
                    {
                        // While a merge is already running the whole round is skipped and the next
                        // wait begins.
                        if (_clusterSplitManager.HasMergeInProgress) continue;

                        // Discovery runs even when the own cluster is unhealthy, because its
                        // report decides below whether self-restart is tried.
                        var discReport = PerformDiscovery();

                        if (!_clusterSplitManager.HasHealthyCacheCluster)
                        {
                            // The first unhealthy round after a healthy one logs at Fatal;
                            // following unhealthy rounds log at Warn until a healthy round clears
                            // the flag again.
                            if (!_isReportedToEvtVwr)
                            {
                                _logger.LogUnHealtyState(Name, string.Format("The local cluster {0} is in unhealthy state. " + "Can not proceed discovery of cluster-splits.", _cacheName), LogLevel.Fatal);
                                _isReportedToEvtVwr = true;
                            }
                            else
                                _logger.LogUnHealtyState(Name, string.Format("The local cluster {0} is in unhealthy state. " + "Can not proceed discovery of cluster-splits.", _cacheName), LogLevel.Warn);

                            // Self-restart needs all three: the own cluster unhealthy, every
                            // probed split unhealthy, and recovery enabled.
                            if (discReport.AllOtherSplitsAreUnhealthy && _isRecoveryEnabled) RestartSelfIfFeasible();
                        }
                        else
                        {
                            _isReportedToEvtVwr = false;
                        }

                        if (!discReport.FoundAnyClusterSplit)
                        {
                            // With no split found and recovery disabled, the logger's bookkeeping
                            // ids are cleared; with recovery enabled they are kept.
                            if (!_isRecoveryEnabled)
                                _logger.ClearBookKeepingIds();

                            continue;
                        }

                        _logger.LogDiscoveryDetials(Name, discReport);

                        // A found split is only logged, not merged, when recovery is off or the
                        // own cluster is unhealthy; only the recovery-off case gets its own log
                        // line.
                        if (!_isRecoveryEnabled || !_clusterSplitManager.HasHealthyCacheCluster)
                        {
                            if (!_isRecoveryEnabled)
                                _logger.Log(Name, "Split-brain auto-recovery is not enabled", EventLogEntryType.Information, LogLevel.Warn);

                            continue;
                        }

                        _logger.Log(Name, "Trying to initiate cluster-merge process for the cluster-split(s).", EventLogEntryType.Information, LogLevel.Warn);

                        TryInitiateMerge(discReport);
                    }
                    catch (ThreadAbortException)
                    {
                        // Thread-level exceptions are rethrown so they leave the loop through the
                        // outer handlers; any other exception is logged and the loop goes on to
                        // the next wait.
                        throw;
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        _logger.Log(Name, string.Format("Problem occurred in split merge initiator phase. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                // Reaching any outer handler ends the worker thread for good; nothing restarts it.
                _logger.Log(Name, string.Format("Problem occurred in split merge initiator phase. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }
            catch (ThreadInterruptedException e)
            {
                _logger.Log(Name, string.Format("Problem occurred in split merge initiator phase. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }
            catch (Exception e)
            {
                _logger.Log(Name, string.Format("Problem occurred in split merge initiator phase. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }
        }

        // Summary:
        //     Perform discovery by getting members and finding unconfigured members.
        private DiscoveryReport PerformDiscovery()
        {
            // Both collections are used as sets below, so membership and differences are computed
            // on the member values.
            var configuredMemebers = ConfigHelper.GetServerListFromConfig(_cacheName);
            var ownMembers = SplitManagementUtility.GetActivePartitions(_clusterSplitManager.Members);

            // A running member missing from configuration is logged and discovery stops with an
            // empty report.
            if (!configuredMemebers.IsSupersetOf(ownMembers))
            {
                _logger.Log(Name, "Unconfigured members are detected in running state. Can not perform discovery" + " of cluster-splits.", EventLogEntryType.Information, LogLevel.Warn);
                return new DiscoveryReport();
            }

            var discReport = new DiscoveryReport();
            discReport.AddOwnMembers(ownMembers);

            // The superset check above means the symmetric difference here is just configured
            // minus own: configured {A,B,C,D} with own {A,B} leaves {C,D} to probe. The configured
            // set is changed in place.
            configuredMemebers.SymmetricExceptWith(ownMembers);
            // Each probe below can only clear this, so it stays set only when every member probed
            // is in another split that is unhealthy.
            discReport.AllOtherSplitsAreUnhealthy = configuredMemebers.Count > 0;

            // Each leftover server is queried through its own remote split manager; an error for
            // one server is logged and the loop moves to the next.
            foreach (var member in configuredMemebers)
            {
                try
                {
                    var remoteSplitManager = new RemoteSplitManager(_cacheName, member.ToString(), _render);
                    IList<Address> otherMembers = new List<Address>();
                    // A failing member query is swallowed and leaves the list empty, which counts
                    // as no separate split and clears the unhealthy flag below.
                    try { otherMembers = remoteSplitManager.Members; } catch { }

                    // A list headed by the own coordinator's address is not treated as a separate
                    // split; only lists with a different first member are added.
                    if (otherMembers.Count > 0 && !Equals(otherMembers.First().IpAddress, discReport.OwnCoordinator))
                    {
                        // A split is unhealthy by the rule the own cluster is judged by: an odd
                        // member count, so 3 members keep the flag and 4 clear it.
                        discReport.AllOtherSplitsAreUnhealthy &= (otherMembers.Count % 2) != 0;
                        discReport.AddOtherSplit(SplitManagementUtility.GetActivePartitions(otherMembers));
                    }
                    else
                    {
                        // An empty answer, or one led by the own coordinator, means the probed
                        // servers are not all proven to be in unhealthy splits.
                        discReport.AllOtherSplitsAreUnhealthy = false;
                    }
                }
                catch (InconsistentClusterStateException) //We should depart the discovery machinery as the cluster is not in a consistent state.
                {
                    // Probing stops at once and the report built so far is returned.
                    break;
                }
                catch (Exception e)
                {
                    _logger.Log(Name, string.Format("Problem occurred while performing Cluster split discovery . Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
                }
            }

            return discReport;
        }

        // Summary:
        //     Initiates the 2PC cluster-merge procedure. Stops at the first merge success.
        private void TryInitiateMerge(DiscoveryReport discReport)
        {
            // Splits are tried in report order; the first one whose merge is initiated ends the
            // method, and every failing step moves on to the next split.
            foreach (var remoteSplit in discReport.OtherSplits)
            {
                var locksActivated = false;
                MergeLock mergeLock = null;
                FeasibilityReport report = null;
                try
                {
                    // The first address of the split is used as its coordinator label in every log
                    // line for that split.
                    _logger.Log(Name, string.Format("Performing merge-feasibility for split with coordinator: {0}", remoteSplit.First()), EventLogEntryType.Information, LogLevel.Warn);

                    report = PerformMergeFeasibility(discReport.OwnMembers, remoteSplit);
                    if (!report.IsMergable)
                    {
                        _logger.Log(Name, string.Format("Cluster-merge is not feasible for the split with coordinator: {0}", remoteSplit.First()), EventLogEntryType.Error, LogLevel.Warn);
                        continue;
                    }

                    _logger.Log(Name, string.Format("Cluster-merge is feasible for the split with coordinator: {0}. Advancing...", remoteSplit.First()), EventLogEntryType.Information, LogLevel.Warn);

                    // Locks are taken only after feasibility passes; a refused attempt leaves
                    // nothing held, since TryTakeMergeLocks hands back its own half itself.
                    if (!TryTakeMergeLocks(report.OwnCoordSplitManager, report.OtherCoordSplitManager, out mergeLock))
                    {
                        _logger.Log(Name, "Could not acquire both own and other cluster-merge locks. " + "Skipping merge-initiation for the split.", EventLogEntryType.Information, LogLevel.Warn);
                        continue;
                    }

                    // Stored on the report so DecideWinner copies the same lock into the judgment.
                    report.ActiveLock = mergeLock;
                    _logger.Log(Name, "Both locks successfully acquired, proceeding to make 'Winner' cluster-split judgment.", EventLogEntryType.Information, LogLevel.Warn);

                    var judgment = DecideWinner(report);
                    _logger.LogMergeJudgmentDetails(Name, judgment);
                    if (!judgment.IsSuccessfull)
                    {
                        // Once both locks are held, every non-exception failure path releases both
                        // before moving to the next split.
                        ReleaseMergeLocks(report.OwnCoordSplitManager, report.OtherCoordSplitManager, mergeLock);
                        continue;
                    }

                    if (!TryAcceptJudgment(report.OwnCoordSplitManager, report.OtherCoordSplitManager, judgment))
                    {
                        _logger.Log(Name, "Problem occurred in getting the cluster-merge judgment processed. " + "Skipping merge-initiation for the split.", EventLogEntryType.Information, LogLevel.Warn);
                        ReleaseMergeLocks(report.OwnCoordSplitManager, report.OtherCoordSplitManager, mergeLock);
                        continue;
                    }

                    _logger.LogForProcessStarts(Name, "Cluster-merge successfully initiated.", judgment);
                    return;
                }
                catch (Exception e)
                {
                    _logger.Log(Name, string.Format("Problem occurred while initiating cluster-merge " + "with Cluster-Split-Manager of the coordinator : {0}. " + "Error: {1}", remoteSplit.First(), e), EventLogEntryType.Error, LogLevel.Warn);
                    if (locksActivated) ReleaseMergeLocks(report.OwnCoordSplitManager, report.OtherCoordSplitManager, mergeLock);
                }
            }
        }

        // Summary:
        //     Perform the merge feasibility checks on TCP port.
        private FeasibilityReport PerformMergeFeasibility(IEnumerable<IPAddress> ownMembers, IEnumerable<IPAddress> otherMembers)
        {
            var report = new FeasibilityReport();
            try
            {
                // The in-process manager is added first and takes the place of the first own
                // member, which the loop below skips and reaches remotely for the rest.
                report.AddOwnSplitManager(_clusterSplitManager);
                foreach (var ownMember in ownMembers.Skip(1))
                    report.AddOwnSplitManager(new RemoteSplitManager(_cacheName, ownMember.ToString(), _render));

                foreach (var otherMember in otherMembers)
                    report.AddOtherSplitManager(new RemoteSplitManager(_cacheName, otherMember.ToString(), _render));

                // Feasibility is checked both ways: the local com handler tests the other members,
                // then the other split's coordinator manager tests the own members using the
                // current SSL setting. The second check is skipped when the first fails.
                var isMergableWithCurrentSplit = _clusterComHandler.PerformMergeFeasibilityChecks(otherMembers);
                if (!isMergableWithCurrentSplit)
                {
                    report.IsMergable = false;
                    return report;
                }
                var isMergableWithOtherSplit = report.OtherCoordSplitManager.PerformMergeFeasibilityChecks(ownMembers, SslConfiguration.SslConnectionEnabled);

                report.IsMergable = (isMergableWithCurrentSplit & isMergableWithOtherSplit);
            }
            catch (Exception e)
            {
                // After an exception the report is returned as built so far; IsMergable is not set
                // by this method on that path.
                _logger.Log(Name, string.Format("Problem occurred while performing merge feasibility . Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }
            return report;
        }

        // Summary:
        //     Takes cluster-merge locks (2PC style) and reports back if it could take it or not.
        private bool TryTakeMergeLocks(IClusterSplitManager ownManager, IClusterSplitManager otherManager, out MergeLock mergeLock)
        {
            var ownLocked = false;
            // One lock object is generated and offered to both managers, and later release calls
            // pass the same object.
            mergeLock = _locker.GenerateLock();

            try
            {
                _logger.Log(Name, "Acquiring own Cluster-Split-Manager's cluster-merge lock.", EventLogEntryType.Information, LogLevel.Warn);
                // Own lock comes first: if it is refused nothing is held and the other split is
                // never contacted. The assignment inside the condition lets the catch block know
                // whether the own lock must be given back.
                if (!(ownLocked = ownManager.AcqurieClusterMergeLock(mergeLock, ownManager.Address.IpAddress.ToString()))) return false;//Could not take own lock.
                _logger.Log(Name, string.Format("Acquiring cluster-merge lock of Cluster-Split-Manager of other coordinator: {0}.", otherManager.Address.IpAddress), EventLogEntryType.Information, LogLevel.Warn);
                if (otherManager.AcqurieClusterMergeLock(mergeLock, _clusterSplitManager.Address.IpAddress.ToString())) return true;
                // The other coordinator refused, so the own lock is handed back and false is
                // returned; the caller then holds no lock.
                ownManager.ReleaseClusterMergeLock(mergeLock, _clusterSplitManager.Address.IpAddress.ToString());
            }
            catch (Exception e)
            {
                _logger.Log(Name, string.Format("Problem occurred during cluster-merge lock acquisition of own and" + " other coordinator's Cluster-Split-Managers. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
                if (ownLocked)
                {
                    _logger.Log(Name, "Releasing cluster-merge lock of own Cluster-Split-Manager due to an error's occurrence.", EventLogEntryType.Information, LogLevel.Warn);
                    ownManager.ReleaseClusterMergeLock(mergeLock, _clusterSplitManager.Address.IpAddress.ToString());
                }
            }
            return false;
        }

        // Summary:
        //     Decide the winner among the classtered cluster-splits.
        private MergeJudgment DecideWinner(FeasibilityReport report)
        {
            // The judgment starts as successful with the active lock attached; each score-fetch
            // failure below marks it unsuccessful and returns at once, leaving lock release to the
            // caller.
            var judgment = new MergeJudgment { IsSuccessfull = true, ActiveLock = report.ActiveLock };
            try
            {
                report.OwnWeightedScore = report.OwnCoordSplitManager.WeightedScore;
                if (report.OwnWeightedScore < 0)//Did not get a valid value.
                {
                    judgment.IsSuccessfull = false;
                    _logger.Log(Name, "Could not fetch weighted-score from own Cluster-Split-Manager.", EventLogEntryType.Information, LogLevel.Warn);
                    return judgment;
                }
            }
            catch (Exception e)
            {
                judgment.IsSuccessfull = false;
                _logger.Log(Name, "Could not fetch weighted-score from own Cluster-Split-Manager." + ", Error: " + e, EventLogEntryType.Error, LogLevel.Warn);
                return judgment;
            }

            try
            {
                report.OtherWeightedScore = report.OtherCoordSplitManager.WeightedScore;
                if (report.OtherWeightedScore < 0)//Did not get a valid value.
                {
                    judgment.IsSuccessfull = false;
                    _logger.Log(Name, string.Format("Could not fetch weighted-score from Cluster-Split-Manager of other coordinator : {0}.", report.OtherCoordSplitManager.Address.IpAddress), EventLogEntryType.Information, LogLevel.Warn);
                    return judgment;
                }
            }
            catch (Exception e)
            {
                judgment.IsSuccessfull = false;
                _logger.Log(Name, string.Format("Could not fetch weighted-score from Cluster-Split-Manager " + "of other coordinator : {0}." + ", Error: {1}", report.OtherCoordSplitManager.Address.IpAddress, e), EventLogEntryType.Error, LogLevel.Warn);
                return judgment;
            }

            // The higher weighted score wins: own 7 against other 5 gives a positive comparison
            // and the own side wins. On a tie the coordinators' addresses are compared without
            // port; if that is also 0, the else branch makes the other split the winner.
            var comparison = report.OwnWeightedScore.CompareTo(report.OtherWeightedScore);
            if (comparison == 0)
            {
                comparison = SplitManagementUtility.PortlessCompareTo(report.OwnCoordSplitManager.Address, report.OtherCoordSplitManager.Address);
            }

            var allWinMembers = new List<IClusterSplitManager>();
            // The own side's list swaps the in-process manager, the first own entry, for a remote
            // handle to the local address, then adds the remaining own managers skipped past that
            // first entry.
            allWinMembers.Add(new RemoteSplitManager(_cacheName, _clusterSplitManager.Address.IpAddress.ToString(), _render));
            allWinMembers.AddRange(report.OwnSplitManagers.Skip(1));

            // Only a strictly positive comparison makes the own split the winner; zero or negative
            // hands winning to the other split.
            if (comparison > 0)
            {
                judgment.AddWinnerSplitManagers(allWinMembers);
                judgment.AddLoserSplitManagers(report.OtherSplitManagers);
                judgment.WinnerScore = report.OwnWeightedScore;
                judgment.LoserScore = report.OtherWeightedScore;
            }
            else
            {
                judgment.AddWinnerSplitManagers(report.OtherSplitManagers);
                judgment.AddLoserSplitManagers(allWinMembers);
                judgment.WinnerScore = report.OtherWeightedScore;
                judgment.LoserScore = report.OwnWeightedScore;
            }

            return judgment;
        }

        // Summary:
        //     Releases the already taken locks on 2 cluster-splits.
        private void ReleaseMergeLocks(IClusterSplitManager ownManager, IClusterSplitManager otherManager, MergeLock mergeLock)
        {
            // Each release sits in its own try so that a failure on the own side still lets the
            // other side's lock be released. Both calls name the local manager's address as the
            // lock holder.
            try
            {
                _logger.Log(Name, "Releasing cluster-merge lock of own Cluster-Split-Manager.", EventLogEntryType.Information, LogLevel.Warn);
                if (!ownManager.ReleaseClusterMergeLock(mergeLock, _clusterSplitManager.Address.IpAddress.ToString()))
                {
                    _logger.Log(Name, "Could not release cluster-merge lock of own Cluster-Split-Manager.", EventLogEntryType.Information, LogLevel.Warn);
                }
            }
            catch (Exception e)
            {
                _logger.Log(Name, string.Format("Could not release cluster-merge lock of own Cluster-Split-Manager." + " Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }

            try
            {
                _logger.Log(Name, "Releasing cluster-merge lock of Cluster-Split-Manager of other coordinator.", EventLogEntryType.Information, LogLevel.Warn);
                if (!otherManager.ReleaseClusterMergeLock(mergeLock, _clusterSplitManager.Address.IpAddress.ToString()))
                {
                    _logger.Log(Name, "Could not release cluster-merge lock of" + " Cluster-Split-Manager of other coordinator.", EventLogEntryType.Information, LogLevel.Warn);
                }
            }
            catch (Exception e)
            {
                _logger.Log(Name, string.Format("Could not release cluster-merge lock of Cluster-Split-Manager of" + " other coordinator. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }
        }

        // Summary:
        //     Asks own cluster-split-manager and other cluster-split-manager to accept the judgment.
        private bool TryAcceptJudgment(IClusterSplitManager ownManager, IClusterSplitManager otherManager, MergeJudgment judgment)
        {
            // Approval follows the same two-step pattern as locking: the own manager approves
            // first, then the other coordinator. If the other side refuses, or an exception
            // follows the own approval, the own approval is withdrawn with a Discard.
            var ownAccepted = false;
            try
            {
                _logger.Log(Name, "Sending the cluster-merge judgment to own Cluster-Split-Manager.", EventLogEntryType.Information, LogLevel.Warn);
                // The assignment inside the condition lets the catch block know whether a Discard
                // must be sent to the own manager.
                if (!(ownAccepted = ownManager.ProcessMergeJudgment(judgment, _clusterSplitManager.Address.IpAddress.ToString(), OperationType.Approve))) return false;//Cannot send to own Cluster-Split-Manager.
                _logger.Log(Name, string.Format("Sending the cluster-merge judgment to Cluster-Split-Manager " + "of other coordinator: {0}.", otherManager.Address.IpAddress), EventLogEntryType.Information, LogLevel.Warn);
                if (otherManager.ProcessMergeJudgment(judgment, _clusterSplitManager.Address.IpAddress.ToString(), OperationType.Approve)) return true;//Successfully delivered.
                else
                {
                    DiscardAcceptedJudgment(ownManager, judgment);//Cannot send to other Cluster-Split-Manager.
                    return false;
                }
            }
            catch (Exception e)
            {
                if (ownAccepted) DiscardAcceptedJudgment(ownManager, judgment);
                _logger.Log(Name, string.Format("Problem occurred while sending judgment to Cluster-Split-Managers." + " Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }

            return false;
        }

        // Summary:
        //     Tells the replica to discard an accepted the judgment.
        private bool DiscardAcceptedJudgment(IClusterSplitManager clusterSplitManager, MergeJudgment judgment)
        {
            try
            {
                _logger.Log(Name, "Sending release judgment call to own Cluster-Split-Manager.", EventLogEntryType.Information, LogLevel.Warn);
                // Sends the same judgment with the Discard operation; an exception is logged and
                // gives false. Callers do not check the result.
                return clusterSplitManager.ProcessMergeJudgment(judgment, _clusterSplitManager.Address.IpAddress.ToString(), OperationType.Discard);
            }
            catch (Exception e)
            {
                _logger.Log(Name, string.Format("Problem occurred while sending judgment to Cluster-Split-Managers. Error: {0}", e), EventLogEntryType.Error, LogLevel.Warn);
            }

            return false;
        }

        // Summary:
        //     Restarts the self cache instances by releasing connections of all the clients and
        //     rejoining the cache.
        private void RestartSelfIfFeasible()
        {
            // Feasibility is tested with the local address alone as both the own and the other
            // list; the restart is sent only if that check passes.
            var self = new List<IPAddress> { _clusterSplitManager.Address.IpAddress };
            if (PerformMergeFeasibility(self, self).IsMergable)
            {
                var remoteSplitManager = new RemoteSplitManager(_cacheName, _clusterSplitManager.Address.IpAddress.ToString(), _render);
                _logger.Log(Name, "All the members in the cache-cluster are in 'unhealthy' state" + " and own connection is feasible with own replica." + " Therefore restarting ownself.", EventLogEntryType.Information, LogLevel.Warn);
                // The restart goes through a remote handle to the local address rather than the
                // in-process manager, and passes null as its argument.
                remoteSplitManager.Restart(null);
            }
        }
    }
}
