/*
 * Runs cluster-merge judgments one at a time, in the order they were accepted, on one background
 * worker thread. AcceptJudgment queues a judgment under a rising sequence number and pulses the
 * shared mutex. The worker waits on that mutex and takes the entry at the remove sequence. It then
 * runs the winner side, which restarts loser nodes, or the loser side, which pings winner nodes,
 * and then releases the judgment through the split manager. DiscardJudgment cancels a judgment's
 * token, which the worker and helpers check between steps. Locker separately guards one merge lock
 * that expires five minutes after its timer was set.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using System.Threading;
using System.Diagnostics;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Queue state lives in two dictionaries and two counters, all read and written only under
    /// _mutex. Judgment processing itself runs outside the lock, so new judgments can be accepted
    /// or cancelled while one is in progress.
    /// </summary>
    class Consolidator : IDisposable
    {
        #region [Private Members]
        /// <summary>
        /// Source name passed with every log entry this class writes.
        /// </summary>
        private const string Name = "SplitConsolidator";

        /// <summary>
        /// Status bits of the consolidator's latch.
        /// </summary>
        private const byte Suspended = 0;
        /// <summary>
        /// The worker loop keeps running only while this bit is set on _status; Initialize sets it
        /// before starting the thread.
        /// </summary>
        private const byte Starting = 1;
        private const byte Decommissioning = 0;

        /// <summary> 
        /// Mutex used for synchronizing accessing to consolidator's inner queue members.
        /// </summary>
        private readonly object _mutex;

        /// <summary>
        /// Record status and availibility of resources.
        /// </summary>
        private readonly Alachisoft.NCache.Common.Threading.Latch _status;

        /// <summary> 
        /// Virtual reference of Logger providing interface for writer.
        /// </summary>
        private readonly Logger _logger;

        /// <summary> 
        /// Worker thread of the consolidator. The consolidator ideally works as a producer consumer.
        /// </summary>
        private readonly Thread _worker;

        /// <summary> 
        /// Contains current runtime cache related context.
        /// </summary>
        private readonly CacheRuntimeContext _context; 

        /// <summary> 
        /// Referance of ClusterSplitManager
        /// </summary>
        private readonly ClusterSplitManager _clusterSplitManager;

        /// <summary> 
        /// Reference of com-handler to be used for ClusterSplitManager's methods. 
        /// </summary>
        private readonly ClusterSplitComHandler _clusterComHandler;

        /// <summary> 
        /// Maintains the mapping from judgments to their sequence numbers.
        /// </summary>
        private readonly Dictionary<Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment, long> _judgmentSequence; 
        
        /// <summary>
        /// Maintains a mapping between judgements and sequence numbers.
        /// Judgments are added in a queue fashion with the current add sequence number 
        /// (which is maintained inside consolidator at all times), incrementing it every time a new judgment is added.
        /// Judgments are then removed from the queue until the sequence number of the removed judgment equals the remove sequence variable.
        /// </summary>
        private readonly Dictionary<long, Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment> _sequenceJudgments;

        /// <summary> 
        /// Current task status of the consolidator.
        /// </summary>
        private ConsolidatorTaskStatus _statusReport;

        /// <summary>
        /// Next sequence number to hand out; it only grows. The queue is empty when it equals
        /// _currentRemoveSequence. For example, after three accepts it is 3, and the worker takes
        /// entries 0, 1 and 2 while _currentRemoveSequence climbs from 0 to 3.
        /// </summary>
        private long _currentAddSequence;

        /// <summary> 
        /// Holds the sequence number of current merge 
        /// </summary>
        private long _currentRemoveSequence;
        #endregion

        /// <summary>
        /// Builds the queue and the worker thread but does not start it; nothing is processed until
        /// Initialize runs.
        /// </summary>
        internal Consolidator(Logger logger, ClusterSplitComHandler clusterComHandler, ClusterSplitManager container, CacheRuntimeContext context)
        {
            _statusReport = ConsolidatorTaskStatus.None;
            _logger = logger;
            _clusterComHandler = clusterComHandler;
            _context = context;

            _mutex = new object();
            _status = new Alachisoft.NCache.Common.Threading.Latch(Suspended);

            _sequenceJudgments = new Dictionary<long, Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment>();
            _judgmentSequence = new Dictionary<Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment, long>();

            _clusterSplitManager = container;

            // A background thread does not keep the process alive, so an undisposed consolidator
            // cannot block shutdown.
            _worker = new Thread(this.Work) { Name = "SplitConsolidator:Worker", IsBackground = true };
        }

        #region [Control Methods]
        /// <summary>
        /// Must be called once: a second call reaches Thread.Start on a started thread, which
        /// throws ThreadStateException.
        /// </summary>
        internal void Initialize()
        {
            lock (_mutex)
            {
                _status.SetStatusBit(Starting, Suspended);
                _worker.Start();
            }
        }
        #endregion

        #region [Consolidator Invokation Methods]

        /// <summary>
        /// Following method acts as a queue enqueue method.
        /// </summary>
        internal bool AcceptJudgment(Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment)
        {
            // The token is created before queuing so that DiscardJudgment always finds a source to
            // cancel, even for a judgment the worker has not reached yet.
            judgment.CancelTokenSource = new CancellationTokenSource();

            lock (_mutex)
            {
                try
                {
                    // Dictionary.Add throws on a duplicate key, so a judgment that already matches
                    // a queued one by its own equality lands in the catch below, and the method
                    // returns false.
                    _sequenceJudgments.Add(_currentAddSequence, judgment);
                    _judgmentSequence.Add(judgment, _currentAddSequence);
                    _currentAddSequence++;
                    // Wakes the worker if it is blocked in Monitor.Wait because the queue was
                    // empty.
                    Monitor.Pulse(_mutex);
                }
                catch (Exception ex)
                {
                    _logger.Log(Name, string.Format("Problem occurred while accepting cluster-merge judgment, Error: {0}", ex),
                        EventLogEntryType.Error, LogLevel.Error);
                    return false;
                }
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Cancels a queued or running judgment and returns true, or returns false if it is not in
        /// the queue or the lookup fails. The entry is not removed here; the worker removes it when
        /// it reaches it and skips the work because the token is cancelled.
        /// </summary>
        internal bool DiscardJudgment(Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment)
        {
            try
            {
                lock (_mutex)
                {
                    if (_judgmentSequence.ContainsKey(judgment))
                    {
                        // The stored instance is fetched through the reverse map because the
                        // caller's object may only be equal to the queued one. Its token, not the
                        // caller's, is the one the worker checks.
                        Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment sureJudment = _sequenceJudgments[_judgmentSequence[judgment]];
                        if (sureJudment != null)
                        {
                            _logger.Log(Name, string.Format("Requesting cancellation of token on judgment with lock id: {0}", judgment.ActiveLock),
                           EventLogEntryType.Information, LogLevel.Error);
                            sureJudment.CancelTokenSource.Cancel();
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log(Name, string.Format("Problem occurred while releasing cluster-merge judgment, Error: {0}", ex),
                    EventLogEntryType.Error, LogLevel.Error);
            }
            return false;
        }

        #region [Decommission Methods]

        /// <summary>
        /// Does not wait for the worker. It changes the status bits and pulses the mutex, so a
        /// worker blocked on an empty queue wakes up and sees the change. A worker busy with a
        /// judgment notices only when it next checks the status.
        /// </summary>
        public void Dispose()
        {
            lock (_mutex)
            {
                _status.SetStatusBit(Decommissioning,
                    Starting);
                Monitor.Pulse(_mutex);
            }
        }

        #endregion

        #region [Exection Methods]
        /// <summary>
        /// Worker loop. Each pass dequeues the judgment at _currentRemoveSequence under the lock,
        /// processes it without the lock, and in the finally block removes it and advances the
        /// remove sequence. So every dequeued judgment leaves the queue whether it succeeded,
        /// failed or was cancelled.
        /// </summary>
        private void Work()
        {
            try
            {
                while (_status.IsAnyBitsSet(Starting))
                {
                    // Reset on each pass; the winner and loser helpers only ever set it to Failed,
                    // so None means the last judgment ran without a recorded failure.
                    _statusReport = ConsolidatorTaskStatus.None;

                    Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment = null;

                    lock (_mutex)
                    {
                        if (_status.IsAnyBitsSet(Decommissioning))
                            break;

                        // Blocks, releasing the lock, until AcceptJudgment or Dispose pulses the
                        // mutex; the status is checked again right after waking.
                        if (_currentAddSequence == _currentRemoveSequence)
                            Monitor.Wait(_mutex);

                        if (_status.IsAnyBitsSet(Decommissioning))
                            break;

                        // The judgment stays in both maps while it runs, so DiscardJudgment can
                        // still find it and cancel it mid-task.
                        judgment = _sequenceJudgments[_currentRemoveSequence];
                    }

                    try
                    {
                        //Only process the judgment if it has not yet been revoked
                        if (!judgment.CancelTokenSource.IsCancellationRequested)
                        {
                            // AmIWinner selects the side: winners restart loser nodes, and losers
                            // ping winner nodes.
                            if (judgment.AmIWinner)
                            {
                                _logger.Log(Name,"Initiating the 'Winner' cluster-split task.", EventLogEntryType.Information, LogLevel.Error);
                                WinningActivity(judgment);
                            }
                            else
                            {
                                _logger.Log(Name, "Initiating the 'Loser' cluster-split task.", EventLogEntryType.Information, LogLevel.Error);
                                LosingActivity(judgment);
                            }
                            // Rechecked after the task so that a judgment cancelled while it ran
                            // is not released.
                            if (!judgment.CancelTokenSource.IsCancellationRequested)
                            {
                                // Releases the merge judgment in the name of this node's own IP
                                // address.
                                _clusterSplitManager.ProcessMergeJudgment(judgment, _clusterSplitManager.Address.IpAddress.ToString(), Alachisoft.NCache.Common.Topologies.Clustered.OperationType.Release);
                            }
                        }
                    }
                    catch (System.Threading.ThreadAbortException) { throw; }
                    catch (System.Threading.ThreadInterruptedException) { throw; }
                    catch (Exception ex)
                    {
                        _statusReport = ConsolidatorTaskStatus.Failed;

                        _logger.Log(Name, string.Format("Problem occurred in cluster-merge phase of Cluster-Split-Consolidator. Error: {0}",
                            ex), EventLogEntryType.Error, LogLevel.Error);
                    }
                    finally
                    {
                        // Logged in the finally block so that every dequeued judgment reports its
                        // outcome, including cancelled and failed ones.
                        _logger.LogForProcessComplete(Name, judgment, _statusReport);

                        lock (_mutex)
                        {
                            _sequenceJudgments.Remove(_currentRemoveSequence);
                            _judgmentSequence.Remove(judgment);
                            // Advancing here, under the lock, is what lets the wait check at the
                            // top of the loop see an empty queue once all accepted judgments are
                            // done.
                            _currentRemoveSequence++;
                        }
                    }
                }
            }
            catch (System.Threading.ThreadAbortException ex)
            {
                _logger.Log(Name, string.Format("Cluster-Split-Consolidator Thread has been aborted.", ex),
                    EventLogEntryType.Error, LogLevel.Error);
            }
            catch (System.Threading.ThreadInterruptedException ex)
            {
                _logger.Log(Name, string.Format("Cluster-Split-Consolidator Thread has been interrupted.", ex),
                    EventLogEntryType.Error, LogLevel.Error);
            }
            catch (Exception ex)
            {
                _logger.Log(Name, string.Format("Problem occurred in cluster-merge phase of Cluster-Split-Consolidator. Error: {0}", ex),
                    EventLogEntryType.Error, LogLevel.Error);
            }
        }

        /// <summary>
        /// Waits the configured split-brain restart delay, then restarts each loser node except the
        /// first, five seconds apart, and restarts the first one last. With an empty loser list,
        /// firstRemoveManager stays null and RestartLoserNode returns at once.
        /// </summary>
        private void WinningActivity(Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment)
        {
            try
            {
                Thread.Sleep(ServiceConfiguration.DelayInRestartCacheSplitBrain);

                var isFirst = true;

                Alachisoft.NCache.Common.Topologies.Clustered.IClusterSplitManager firstRemoveManager = null;

                foreach (Alachisoft.NCache.Common.Topologies.Clustered.IClusterSplitManager winnerSplitManager in judgment.LoserClusterSplitManagers)
                {
                    if (isFirst)
                    {
                        firstRemoveManager = winnerSplitManager;
                        isFirst = false;
                    }
                    else
                    {
                        RestartLoserNode(judgment, winnerSplitManager);

                        // Five-second pause between consecutive restarts of the non-first loser
                        // nodes.
                        Thread.Sleep(5 * (1000));
                    }
                }

                RestartLoserNode(judgment, firstRemoveManager);
            }
            catch (Exception ex)
            {
                _statusReport = ConsolidatorTaskStatus.Failed;
                _logger.Log(Name, string.Format("Problem occurred trying to perform winning-activity of cluster-merge lock: {0}, Error: {1}",
                    judgment.ActiveLock, ex), EventLogEntryType.Error, LogLevel.Error);
            }
        }

        /// <summary>
        /// Asks one remote node to restart under the judgment's active lock. It skips a null
        /// manager, a cancelled judgment, or a node whose address is already in this cluster's
        /// active partitions. A refused or failed restart marks the current judgment Failed but
        /// does not stop the remaining restarts.
        /// </summary>
        private void RestartLoserNode(Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment, Alachisoft.NCache.Common.Topologies.Clustered.IClusterSplitManager remoteSplitManager)
        {
            if (remoteSplitManager == null) return;

            //Bail out if judgment has been revoked
            if (judgment.CancelTokenSource.IsCancellationRequested)
            {
                _logger.Log(Name, string.Format("A cancellation token is already requested against judgment with lock-id: {0}.", judgment.ActiveLock), EventLogEntryType.Information, LogLevel.Error);
                return;
            }

            //In case we already have a winning node in the losing node list, we skip restarting this node
            if (Alachisoft.NCache.Common.Topologies.Clustered.SplitManagementUtility.GetActivePartitions(_clusterSplitManager.Members).Contains(remoteSplitManager.Address.IpAddress))
            {
                _logger.Log(Name, string.Format("The node {0} is already in winning partition. It will not be restarted", remoteSplitManager.Address.IpAddress), EventLogEntryType.Information, LogLevel.Error);
                return;
            }

            _logger.Log(Name, string.Format("Restarting the node: {0} from the 'Loser' cluster-split.", remoteSplitManager.Address.IpAddress),
                EventLogEntryType.Information, LogLevel.Error);

            try
            {
                //Bail out if judgment was revoked
                if (judgment.CancelTokenSource.IsCancellationRequested)
                {
                    _logger.Log(Name, string.Format("A cancellation token is already requested against judgment with lock-id: {0}.", judgment.ActiveLock), EventLogEntryType.Information, LogLevel.Error);
                    return;
                }


                if (!remoteSplitManager.Restart(judgment.ActiveLock))
                {
                    _logger.Log(Name, string.Format("Fail to Restart the node: {0} from the 'Loser' cluster-split.", remoteSplitManager.Address.IpAddress),
                        EventLogEntryType.Information, LogLevel.Error);
                    _statusReport = ConsolidatorTaskStatus.Failed;
                }
                else
                {
                    _logger.Log(Name, string.Format("Restarted the node: {0} successfully from the 'Loser' cluster-split.", remoteSplitManager.Address.IpAddress),
                        EventLogEntryType.Information, LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                _statusReport = ConsolidatorTaskStatus.Failed;

                _logger.Log(Name, string.Format("Fail to Restart the node: {0} from the 'Loser' cluster-split. Error: {1}", remoteSplitManager.Address.IpAddress, ex),
                    EventLogEntryType.Error, LogLevel.Error);
            }
        }

        /// <summary>
        /// For each winner node, the loop pings every five seconds while pings succeed. It leaves
        /// that node only after three failed or throwing pings (not necessarily in a row) or when
        /// the judgment is cancelled. Only the last node's counter is seen after the loop.
        /// </summary>
        private void LosingActivity(Alachisoft.NCache.Common.Topologies.Clustered.MergeJudgment judgment)
        {
            try
            {
                int pingAttempts = 0;

                foreach (Alachisoft.NCache.Common.Topologies.Clustered.IClusterSplitManager remoteSplitManager in judgment.WinnerClusterSplitManagers)
                {
                    // Reset for each winner node, so failures at one node do not count against the
                    // next.
                    pingAttempts = 3;

                    do
                    {
                        //Bail out if judgment has been revoked
                        if (judgment.CancelTokenSource.IsCancellationRequested)
                        {
                            _logger.Log(Name, string.Format("A cancellation token is already requested against judgment with lock-id: {0}.", judgment.ActiveLock), EventLogEntryType.Information, LogLevel.Error);
                            break;
                        }

                        try
                        {
                            _logger.Log(Name, string.Format("Trying to Ping node: {0}", remoteSplitManager.Address.IpAddress),
                                EventLogEntryType.Information, LogLevel.Error);

                            if (!remoteSplitManager.ProcessPing(judgment.ActiveLock))
                            {
                                _logger.Log(Name, string.Format("Problem occurred while trying to ping node: {0}, Error: {1}",
                                    remoteSplitManager.Address.IpAddress, "Ping command returned false."), EventLogEntryType.Error, LogLevel.Error);
                                pingAttempts--;
                            }
                            else Thread.Sleep(5 * 1000);
                        }
                        catch (Exception ex)
                        {
                            _statusReport = ConsolidatorTaskStatus.Failed;

                            _logger.Log(Name, string.Format("Problem occurred while trying to ping node: {0}, Error: {1}",
                                remoteSplitManager.Address.IpAddress, ex), EventLogEntryType.Error, LogLevel.Error);

                            pingAttempts--;
                        }

                    } while (pingAttempts > 0);
                }

                // Reached when the last winner node used up its three attempts. An empty winner
                // list also leaves the counter at its initial 0, so this branch runs. A
                // cancellation break leaves the counter above 0 and skips it.
                if (pingAttempts == 0)
                {
                    try
                    {
                        _logger.Log(Name, "Due to failure of ping command, Reseting the operational mode back to 'On-line' in all nodes in the loser cluster-split.", EventLogEntryType.Error, LogLevel.Error);

                        _statusReport = ConsolidatorTaskStatus.Failed;

                        // Puts this cluster back online through the com-handler and still records
                        // the judgment as Failed.
                        _clusterComHandler.SetOnline();
                    }
                    catch (Exception ex)
                    {
                        _statusReport = ConsolidatorTaskStatus.Failed;

                        _logger.Log(Name, string.Format("Problem occurred while trying to set own cluster back 'On-line'. Error: {0}", ex),
                            EventLogEntryType.Error, LogLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _statusReport = ConsolidatorTaskStatus.Failed;

                _logger.Log(Name, string.Format("Problem occurred trying to perform losing-activity of merge-Lock: {0}, Error: {1}",
                    judgment.ActiveLock, ex), EventLogEntryType.Error, LogLevel.Error);
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds at most one MergeLock at a time. Expiry is measured from _lockInitalTime, which
    /// GenerateLock sets and an expired re-acquire resets. With no time set, the lock never
    /// expires.
    /// </summary>
    class Locker : IDisposable
    {
        bool _isLocked;
        /// <summary>
        /// Active lock
        /// </summary>
        Alachisoft.NCache.Common.Topologies.Clustered.MergeLock _activeLock;
        /// <summary>
        /// Time when intered in locked session. Makes the lock to expire after spacified time.
        /// </summary>
        DateTime? _lockInitalTime = null;
        /// <summary>
        /// Mutex used for synchronization.
        /// </summary>
        readonly object _mutex = new object();
        /// <summary>
        /// Maximum time for which the lock will expire in absence of activity.
        /// </summary>
        readonly TimeSpan _maximumLockTime = TimeSpan.FromMinutes(5);
        internal Locker()
        {
        }

        /// <summary>
        /// Reading this can clear an expired lock as a side effect, through IsLockExpire.
        /// </summary>
        public bool IsLockTaken
        {
            get
            {
                lock (_mutex)
                {
                    if (IsLockExpire) return false;
                    return _isLocked;
                }
            }
        }

        #region[ Trying to Acquire the Lock ]
        /// <summary>
        /// Starts the expiry clock when a lock is created, not when it is acquired. For example, a
        /// lock generated at minute 0 and acquired at minute 2 expires after minute 5, not minute
        /// 7.
        /// </summary>
        internal Alachisoft.NCache.Common.Topologies.Clustered.MergeLock GenerateLock()
        {
            lock (_mutex)
            {
                _lockInitalTime = DateTime.Now;
                return new Alachisoft.NCache.Common.Topologies.Clustered.MergeLock();
            }
        }

        /// <summary>
        /// An expired lock is replaced unconditionally and its timer restarted. Otherwise the call
        /// fails while any lock is held, and succeeds without touching the timer when none is held.
        /// </summary>
        internal bool AcquireLock(Alachisoft.NCache.Common.Topologies.Clustered.MergeLock lockInst)
        {
            lock (_mutex)
            {
                if (IsLockExpire)
                {
                    _activeLock = lockInst;
                    _lockInitalTime = DateTime.Now;
                    return _isLocked = true;
                }

                if (_isLocked) return false;

                _activeLock = lockInst;
                return _isLocked = true;
            }
        }
        #endregion

        #region [Releasing the Lock]
        /// <summary>
        /// Returns true when nothing is held or the lock has expired. It returns false only when a
        /// different lock is active, compared with Equals. A matching release clears the holder but
        /// leaves _lockInitalTime as it was.
        /// </summary>
        internal bool ReleaseLock(Alachisoft.NCache.Common.Topologies.Clustered.MergeLock lockInst)
        {
            lock (_mutex)
            {
                if (IsLockExpire) return true;
                if (!_isLocked)
                {
                    _activeLock = null;
                    _lockInitalTime = null;
                    return true;
                }
                else
                {
                    if (_activeLock != null && !_activeLock.Equals(lockInst))
                        return false;

                    _activeLock = null;
                    _isLocked = false;
                    return true;
                }
            }
        }
        #endregion

        /// <summary>
        /// True only when an unexpired lock is held and it equals lockInst.
        /// </summary>
        internal bool IsThisLockTaken(Alachisoft.NCache.Common.Topologies.Clustered.MergeLock lockInst)
        {
            lock (_mutex)
            {
                if (IsLockExpire) return false;
                if (_isLocked && _activeLock != null) return _activeLock.Equals(lockInst);
                return false;
            }
        }

        /// <summary>
        /// return true if lock is expired.
        /// </summary>
        private bool IsLockExpire
        {
            // Nested lock on the same mutex is allowed because Monitor locks are reentrant for the
            // owning thread. Once more than five minutes have passed since the timer was set, it
            // clears the holder, the flag and the timer, so an expiry is reported only once.
            get
            {
                lock (_mutex)
                {
                    //if time is intialized. check for the time
                    if (_lockInitalTime.HasValue)
                    {
                        //if time is expired return true. also forecfully release the lock.
                        if (_maximumLockTime.TotalMilliseconds < (DateTime.Now - _lockInitalTime.Value).TotalMilliseconds)
                        {
                            _isLocked = false;
                            _activeLock = null;
                            _lockInitalTime = null;
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops any held lock and its timer; the Locker remains usable afterwards.
        /// </summary>
        public void Dispose()
        {
            lock (_mutex)
            {
                _isLocked = false;
                _activeLock = null;
                _lockInitalTime = null;
            }
        }
    }


}
