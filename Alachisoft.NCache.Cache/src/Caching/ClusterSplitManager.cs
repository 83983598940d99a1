using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Topologies.Clustered;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NGroups;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// This member's side of split-brain recovery: it answers the managers of the other members
    /// (on the cluster port, whether or not they are in this member's cluster) for its split's
    /// members and score, the merge lock and the merge judgment, and runs the initiator that looks
    /// for other splits and the consolidator that carries out an accepted judgment: the winner
    /// restarts the loser's members, which join the winner's cluster as they start.
    /// </summary>
    internal class ClusterSplitManager : IClusterSplitManager, IRequestHandler, IDisposable
    {
        private const string Name = "ClusterSplitManager";

        private readonly CacheRuntimeContext _context;
        private readonly ClusterCacheBase _cache;
        private readonly Logger _logger;
        private readonly Locker _locker;
        private readonly ClusterSplitComHandler _comHandler;
        private readonly Consolidator _consolidator;
        private readonly SplitMergeInitiater _initiater;

        internal ClusterSplitManager(ClusterSplitSetting setting, ClusterCacheBase cache, CacheRuntimeContext context)
        {
            _context = context;
            _cache = cache;
            string cacheName = context.CacheRoot.Name;
            _logger = new Logger(context, cacheName);
            _locker = new Locker();
            _comHandler = new ClusterSplitComHandler(this, cacheName, _logger);
            _consolidator = new Consolidator(_logger, _comHandler, this, context);
            _initiater = new SplitMergeInitiater(setting, cacheName, context.Render, _logger, _locker, _comHandler, this);
        }

        /// <summary>Answers the other splits' managers and starts looking for them.</summary>
        internal void Initilaize()
        {
            ConfigHelper.Register(_context.CacheRoot.Configuration);
            _cache.Cluster.ProbeHandler = this;
            _consolidator.Initialize();
            _initiater.Initialize();
        }

        public Address Address
        {
            get { return _cache.Cluster.LocalAddress; }
        }

        /// <summary>The members of this split, the oldest (its coordinator) first.</summary>
        public IList<Address> Members
        {
            get { return _cache.Cluster.Members.Cast<Address>().ToList(); }
        }

        /// <summary>The partitions this split holds: the split with more of them wins a merge.</summary>
        public double WeightedScore
        {
            get { return SplitManagementUtility.GetActivePartitions(Members).Count; }
        }

        /// <summary>
        /// Every server of the split has both its partition and the replica it keeps in it (an
        /// even count of members), the rule by which the initiator also judges the other splits.
        /// </summary>
        public bool HasHealthyCacheCluster
        {
            get { return _cache.Cluster.Members.Count % 2 == 0; }
        }

        /// <summary>This member's merge lock is held by a merge.</summary>
        internal bool HasMergeInProgress
        {
            get { return _locker.IsLockTaken; }
        }

        public bool PerformMergeFeasibilityChecks(IEnumerable members, bool isServerToServerTlsEnabled)
        {
            return isServerToServerTlsEnabled == SslConfiguration.SslConnectionEnabled
                && _comHandler.PerformMergeFeasibilityChecks(members.Cast<IPAddress>());
        }

        public bool AcqurieClusterMergeLock(MergeLock lockInst, string source)
        {
            _logger.Log(Name, string.Format(LogMessageResource.AcquireMergeLockRequestMsg, lockInst), EventLogEntryType.Information, LogLevel.CacheLog);
            return _locker.AcquireLock(lockInst);
        }

        public bool ReleaseClusterMergeLock(MergeLock lockInst, string source)
        {
            _logger.Log(Name, string.Format(LogMessageResource.ReleaseMergeLockRequestMsg, lockInst), EventLogEntryType.Information, LogLevel.CacheLog);
            return _locker.ReleaseLock(lockInst);
        }

        /// <summary>
        /// Approve queues the judgment for the consolidator, which carries out this member's part
        /// (winner or loser) of it; Discard revokes it; Release frees the merge lock once the part
        /// is done. A judgment under a lock this member does not hold is refused.
        /// </summary>
        public bool ProcessMergeJudgment(MergeJudgment judgment, string source, OperationType operation)
        {
            switch (operation)
            {
                case OperationType.Approve:
                    _logger.Log(Name, string.Format(LogMessageResource.MergeJudgmentAcceptRequest, judgment.ActiveLock), EventLogEntryType.Information, LogLevel.CacheLog);
                    if (!_locker.IsThisLockTaken(judgment.ActiveLock))
                    {
                        _logger.Log(Name, LogMessageResource.MergeLockMismatchProblem, EventLogEntryType.Error, LogLevel.CacheLog);
                        return false;
                    }
                    foreach (IClusterSplitManager manager in judgment.WinnerClusterSplitManagers.Concat(judgment.LoserClusterSplitManagers))
                    {
                        if (manager is RemoteSplitManager remote && remote.Renderer == null)
                            remote.Renderer = _context.Render;
                    }
                    judgment.AmIWinner = judgment.WinnerClusterSplitManagers.Any(manager => manager.Address.IpAddress.Equals(Address.IpAddress));
                    return _consolidator.AcceptJudgment(judgment);
                case OperationType.Discard:
                    _logger.Log(Name, string.Format(LogMessageResource.MergeJudgmentDiscardRequest, judgment.ActiveLock), EventLogEntryType.Information, LogLevel.CacheLog);
                    return _consolidator.DiscardJudgment(judgment);
                case OperationType.Release:
                    return _locker.ReleaseLock(judgment.ActiveLock);
            }
            return false;
        }

        /// <summary>The merge under this lock still holds this member's lock (the loser waits on it).</summary>
        public bool ProcessPing(MergeLock lockInst)
        {
            return _locker.IsThisLockTaken(lockInst);
        }

        /// <summary>
        /// Restarts this member's cache (the loser of a merge), which then joins the configured
        /// servers' cluster afresh. Without a lock, only this member's own manager restarts it.
        /// </summary>
        public bool Restart(MergeLock lockInst)
        {
            if (lockInst != null && !_locker.IsThisLockTaken(lockInst))
            {
                _logger.Log(Name, LogMessageResource.MergeLockMismatchProblem, EventLogEntryType.Error, LogLevel.CacheLog);
                return false;
            }
            Cache cache = _context.CacheRoot;
            Func<Cache, bool> restarter = CacheRenderer.CacheRestarter;
            Task.Run(() =>
            {
                try
                {
                    if (restarter != null && restarter(cache)) return;
                    cache.Stop();
                    cache.Start();
                }
                catch (Exception e)
                {
                    _logger.Log(Name, string.Format(LogMessageResource.RestartRequestProblem, e), EventLogEntryType.Error, LogLevel.CacheLog);
                }
            });
            return true;
        }

        /// <summary>The calls of other members' managers, as <see cref="CacheRenderer"/> sends them.</summary>
        public object HandleRequest(Address src, object request)
        {
            object[] call = (object[])request;
            switch ((string)call[0])
            {
                case "WeightedScore": return WeightedScore;
                case "Members": return new List<Address>(Members);
                case "ProcessMergeJudgment": return ProcessMergeJudgment((MergeJudgment)call[1], (string)call[2], (OperationType)(int)call[3]);
                case "AcqurieClusterMergeLock": return AcqurieClusterMergeLock((MergeLock)call[1], (string)call[2]);
                case "ReleaseClusterMergeLock": return ReleaseClusterMergeLock((MergeLock)call[1], (string)call[2]);
                case "Ping": return ProcessPing((MergeLock)call[1]);
                case "Restart": return Restart((MergeLock)call[1]);
                case "PerformMergeFeasibilityChecks": return PerformMergeFeasibilityChecks(((string[])call[1]).Select(IPAddress.Parse).ToList(), (bool)call[2]);
            }
            throw new ArgumentException("Unknown cluster-split call " + call[0] + ".");
        }

        public void Dispose()
        {
            _cache.Cluster.ProbeHandler = null;
            _initiater.Dispose();
            _consolidator.Dispose();
            _locker.Dispose();
            _logger.Dispose();
        }
    }
}
