/*
 * Routes split-brain and cluster-merge messages for one cache to up to three outputs: the cache's
 * own log, the system event log and email alerts. The public entry points build message text from
 * discovery reports or merge judgments. They then call Log or LogEntries, which pick the outputs
 * by LogLevel. A per-address record of phases already reported sends repeat events to the cache
 * log only, not to email or the event log. A successful merge clears that address's record, and
 * ClearBookKeepingIds or Dispose clear every record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net;
using Alachisoft.NCache.Common;
using System.Diagnostics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Topologies.Clustered;
using System.Reflection;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Caching
{
    internal class Logger : IDisposable
    {
        CacheRuntimeContext _context;
        string _cacheName ;
        /// <summary>
        /// Keyed by the address of a remote split or its coordinator; the BitSet holds the logging
        /// phases already sent by email and event log for that address.
        /// </summary>
        Dictionary<IPAddress, BitSet> _notifiedIds;
        
        internal Logger(CacheRuntimeContext context, string cacheName)
        {
            this._context = context;

            this._cacheName = cacheName;

            _notifiedIds = new Dictionary<IPAddress, BitSet>();
        }

        /// <summary>
        /// Only clears the bookkeeping; the context passed to the constructor is left untouched.
        /// </summary>
        public void Dispose()
        {
            _notifiedIds.Clear();
        }
        
        /// <summary>
        /// Module becomes "module.Method()". Without methodName, the name comes from stack frame 1,
        /// the direct caller of Log, so wrappers pass methodName to keep a meaningful name. For
        /// example, module "Cache" with methodName "ProcessStarted" gives "Cache.ProcessStarted()".
        /// </summary>
        internal void Log(string module, string msg, System.Diagnostics.EventLogEntryType type = System.Diagnostics.EventLogEntryType.Information, LogLevel level = LogLevel.CacheLog, string methodName= "")
        {
                if (String.IsNullOrEmpty(methodName))
                {
                    MethodBase method = new StackTrace().GetFrame(1).GetMethod();
                    module = String.Concat(module, ".", method.Name, "()");
                }
                else
                {
                    module = String.Concat(module, ".", methodName, "()");
                }

                // All sends email (event id 1024), event log and cache log; EventViewer sends
                // event log and cache log; CacheLog sends only the cache log; any other level
                // writes nothing.
                switch (level)
                {
                    case LogLevel.All:
                        EmailAlert(1024, msg);
                        EventViewerLogging(msg, type);
                        CacheLogging(module,msg, type);
                        break;

                    case LogLevel.EventViewer:
                        EventViewerLogging(msg, type);
                        CacheLogging(module, msg, type);
                        break;
                    case LogLevel.CacheLog:
                        CacheLogging(module,msg, type);
                        break;
                    default: break;
                }
        }
        /// <summary>
        /// Each other split is reported once per Detection phase, keyed by the first address its
        /// set enumerates; an empty split set would make First throw. The first report is emailed
        /// and written to the event log as a Warning; repeats go only to the cache log, as Error.
        /// </summary>
        internal void LogDiscoveryDetials(string name,DiscoveryReport report)
        {
            foreach (HashSet<IPAddress> otherSplit in report.OtherSplits)
            {
                string cacheLogMsg = GetSplitDetectionLogMsg(report.OwnMembers, otherSplit);
                string alertMsg = GetSplitDetectionAlertMsg(report.OwnMembers, otherSplit);

                if (IsNotifyAlready(otherSplit.First<IPAddress>(), LoggingPhaseConstant.Detection))
                {
                    Log(name, cacheLogMsg, EventLogEntryType.Error, LogLevel.CacheLog);
                }
                else
                {
                    EmailAlert(1024, alertMsg);
                    Log(name, cacheLogMsg, EventLogEntryType.Warning, LogLevel.EventViewer);
                    AddNotifyIds(otherSplit.First<IPAddress>(), LoggingPhaseConstant.Detection);
                }
            }
        }

        /// <summary>
        /// Reports the end of a merge against the opposite coordinator: id 1029 and Error on
        /// Failure, 1028 and Information on Success. Any other status keeps id 1028, an empty
        /// message and phase None.
        /// </summary>
        internal void LogForProcessComplete(string name, MergeJudgment judgment, ConsolidatorTaskStatus status)
        {
            StringBuilder alertMsg = new StringBuilder();
            string cacheLogMsg = "";
            string msg = "";
            int id = 1028;
            byte phase = LoggingPhaseConstant.None;
            EventLogEntryType logEntryType = EventLogEntryType.Information;

            switch (status)
            {
                case ConsolidatorTaskStatus.Success:
                    {
                        id = 1028;
                        msg = LogMessageResource.MergeProcessCompletedForEmailAlert;
                        cacheLogMsg = LogMessageResource.MergeProcessCompleted;
                        phase = LoggingPhaseConstant.Successful;
                        break;
                    }
                case ConsolidatorTaskStatus.Failure:
                    {
                        id = 1029;
                        msg = LogMessageResource.MergeProcessFailureForEmailAlert;
                        cacheLogMsg = LogMessageResource.MergeProcessFialed;
                        phase = LoggingPhaseConstant.failure;
                        logEntryType = EventLogEntryType.Error;
                        break;
                    }
            }
            
            // The resource message is a format string that receives the cache name as its first
            // argument.
            alertMsg.Append(string.Format(msg, _cacheName))
                .Append(Environment.NewLine)
                .Append("[Winner Split: ")
                .Append(GetMemberForJudgment(judgment.WinnerClusterSplitManagers))
                .Append("]")
                .Append(Environment.NewLine)
                .Append("[Loser Split: ")
                .Append(GetMemberForJudgment(judgment.LoserClusterSplitManagers))
                .Append("]")
                .Append(Environment.NewLine);

            // The bookkeeping key is the other side's coordinator: the loser if this node won, the
            // winner if it lost.
            IPAddress otherMember = judgment.AmIWinner ? judgment.LoserCoordSplitManager.Address.IpAddress : judgment.WinnerCoordSplitManager.Address.IpAddress;
           
            LogEntries(name,cacheLogMsg,alertMsg.ToString(),otherMember,id,phase,logEntryType,"ProcessCompleted");

            // After a success the address loses all recorded phases, so a later split with it
            // raises alerts again.
            if (status == ConsolidatorTaskStatus.Success)
            {
                RemoveNotifyIds(otherMember);
            }
        }

        /// <summary>
        /// Uses the same alert layout and key as LogForProcessComplete, with event id 1027 and
        /// phase Starting, so a merge start with a given coordinator is emailed once until its
        /// record is cleared.
        /// </summary>
        internal void LogForProcessStarts(string name, string cacheLogMessage, MergeJudgment judgment)
        {
            StringBuilder alertMsg = new StringBuilder();

            alertMsg.Append(string.Format(LogMessageResource.MergeProcessStartsForEmailAlert, _cacheName))
                .Append(Environment.NewLine)
                .Append("[Winner Split: ")
                .Append(GetMemberForJudgment(judgment.WinnerClusterSplitManagers))
                .Append("]")
                .Append(Environment.NewLine)
                .Append("[Loser Split: ")
                .Append(GetMemberForJudgment(judgment.LoserClusterSplitManagers))
                .Append("]")
                .Append(Environment.NewLine);

           IPAddress otherMember= judgment.AmIWinner ? judgment.LoserCoordSplitManager.Address.IpAddress : judgment.WinnerCoordSplitManager.Address.IpAddress;
           LogEntries(name, cacheLogMessage, alertMsg.ToString(), otherMember, 1027, LoggingPhaseConstant.Starting, EventLogEntryType.Information, "ProcessStarted");
        }

        /// <summary>
        /// Only LogLevel.All reaches email and the event log, as a Warning; any other level, even
        /// EventViewer, goes only to the cache log, as Error.
        /// </summary>
        internal void LogUnHealtyState(string name, string msg, LogLevel logLevel)
        {
            if (logLevel == LogLevel.All)
            {
                Log(name, msg, EventLogEntryType.Warning, LogLevel.All);
            }
            else
            {
                Log(name, msg, EventLogEntryType.Error, LogLevel.CacheLog);
            }
        }

        /// <summary>
        /// Goes to the event log and cache log every time, with no once-per-phase check, under the
        /// method name JudgmentDetail.
        /// </summary>
        internal void LogMergeJudgmentDetails(string name, MergeJudgment judgment)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append("Cluster-merge judgment in cache [ " + _cacheName + " ] is made with details: ");
            msg.Append("[Winner Coordinator Node: ")
                .Append(judgment.WinnerCoordSplitManager.Address.IpAddress)
                .Append("; Weighted Score: ")
                .Append(judgment.WinnerScore)
                .Append("] ")
                .Append("[Loser Coordinator Node: ")
                .Append(judgment.LoserCoordSplitManager.Address.IpAddress)
                .Append("; Weighted Score: ")
                .Append(judgment.LoserScore)
                .Append("]");
            Log(name, msg.ToString(), EventLogEntryType.Information, LogLevel.EventViewer, "JudgmentDetail");
        }

        #region--------------------------- Private ---------------------

        /// <summary>
        /// Names the cache by _cacheName, while GetSplitDetectionLogMsg takes the name from the
        /// context's cache root.
        /// </summary>
        private string GetSplitDetectionAlertMsg(IEnumerable<IPAddress> ownMembers, HashSet<IPAddress> otherMembers)
        {
            StringBuilder splitInfo = new StringBuilder();

            splitInfo.Append("Split-brain is detected in cache [ " + _cacheName + " ]").Append(Environment.NewLine)
                .Append(GetMemberForDetectionAlert(ownMembers)).Append(GetMemberForDetectionAlert(otherMembers));
                
            return splitInfo.ToString();
        }

        private string GetSplitDetectionLogMsg(IEnumerable<IPAddress> ownMembers, HashSet<IPAddress> otherMembers)
        {
            StringBuilder splitInfo = new StringBuilder();

            splitInfo.Append("Split-brain is detected in cache [ " + _context.CacheRoot.Name + " ]");

            splitInfo.Append(" Own Split: ").Append("{").Append(GetMemberForDetectionLog(ownMembers)).Append("}")
                .Append(" Other Split: ").Append("{").Append(GetMemberForDetectionLog(otherMembers)).Append("}");

            return splitInfo.ToString();
        }

        /// <summary>
        /// For each member, writes a Server Node header followed by the whole member list as its
        /// connected nodes; two members give two blocks of two addresses each.
        /// </summary>
        private string GetMemberForDetectionAlert(IEnumerable<IPAddress> members)
        {
            StringBuilder member = new StringBuilder();
            foreach (var item in members)
            {
                member.Append(Environment.NewLine).Append("Server Node: " + item).Append(Environment.NewLine)
                    .Append("---------------------------").Append(Environment.NewLine)
                    .Append("Connected Nodes: ").Append(Environment.NewLine);
                foreach (var addr in members)
                {
                    member.Append(addr).Append(Environment.NewLine);
                }
            }
            return member.ToString();
        }

        private string GetMemberForDetectionLog(IEnumerable<IPAddress> members)
        {
            StringBuilder member = new StringBuilder();
            foreach (var item in members)
            {
                member.Append(item);

                if (!item.Equals(members.Last()))
                {
                    member.Append(",");
                }
            }
            return member.ToString();

        }

        /// <summary>
        /// Joins addresses the same way as GetMemberForDetectionLog, but compares each entry with
        /// the last by its full Address rather than by IP alone.
        /// </summary>
        private string GetMemberForJudgment(IEnumerable<IClusterSplitManager> splitManagers)
        {
            StringBuilder member = new StringBuilder();
            foreach (var item in splitManagers)
            {
                member.Append(item.Address.IpAddress);

                if (!item.Address.Equals(splitManagers.Last().Address))
                {
                    member.Append(",");
                }
            }

            return member.ToString();
        }

        /// <summary>
        /// The event id is always 1024 here, whatever id the email alert used; exceptions are
        /// caught and dropped, so event logging never fails the caller.
        /// </summary>
        private void EventViewerLogging(string msg, EventLogEntryType type)
        {
            try
            {
                AppUtil.LogEvent(msg, type, 1024);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Error and Warning both go to Error, and Information goes to CriticalInfo. Other entry
        /// types, or a missing NCacheLog, write nothing, and exceptions are swallowed.
        /// </summary>
        private void CacheLogging(string module, string msg, EventLogEntryType type)
        {
            try
            {
                if (_context.NCacheLog != null)
                {
                    switch (type)
                    {
                        case EventLogEntryType.Error:
                        case EventLogEntryType.Warning:
                            _context.NCacheLog.Error(module, msg);
                            break;
                        case EventLogEntryType.Information:
                            _context.NCacheLog.CriticalInfo(module, msg);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Skipped when the context has no notifier.
        /// </summary>
        private void EmailAlert(int eventID, String notificationMessage)
        {
            if (_context.EmailAlertNotifier != null)
            {
                _context.EmailAlertNotifier.RaiseAlert(eventID, "NCache", notificationMessage);
            }
        }

        /// <summary>
        /// Returns false for an address with no record; otherwise asks that address's BitSet about
        /// the phase.
        /// </summary>
        private bool IsNotifyAlready(IPAddress member, byte loggingPhase)
        {
            if (_notifiedIds.ContainsKey(member))
            {
                return _notifiedIds[member].IsAnyBitSet(loggingPhase);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the phase to an existing record, or starts a new record from it.
        /// </summary>
        private void AddNotifyIds(IPAddress member, byte loggingPhase)
        {
            if (_notifiedIds.ContainsKey(member))
            {
                _notifiedIds[member].SetBit(loggingPhase);
            }
            else
            {
                _notifiedIds.Add(member, new BitSet(loggingPhase));
            }
        }

        private void RemoveNotifyIds(IPAddress member)
        {
            if (_notifiedIds.ContainsKey(member))
            {
                _notifiedIds.Remove(member);
            }
        }

        /// <summary>
        /// On the first call for this member and phase, it sends email with EventId, writes the
        /// event log, then records the phase. Later calls write only the cache log. The entry type
        /// is kept in both cases. methodName is passed on because frame 1 in Log would otherwise
        /// name this method.
        /// </summary>
        private void LogEntries(string module, string cacheLogMessage, string alertMessage,IPAddress member,int EventId,byte loggingConstant, EventLogEntryType type, string methodName = "")
        {
            if (IsNotifyAlready(member, loggingConstant))
            {
                Log(module, cacheLogMessage, type, LogLevel.CacheLog, methodName);
            }
            else
            {
                EmailAlert(EventId, alertMessage);
                Log(module, cacheLogMessage, type, LogLevel.EventViewer, methodName);
                AddNotifyIds(member, loggingConstant);
            }
        }

        #endregion


        /// <summary>
        /// Forgets every recorded phase, so every following event raises alerts again.
        /// </summary>
        internal void ClearBookKeepingIds()
        {
            _notifiedIds.Clear();
        }
    }
}
