/*
 * Combines up to two statistics collectors behind one ICachingModuleStatisticCounter.
 * RegisterStatsCollector puts a CachingModulePerfStatsCollector and a
 * CachingModuleCustomStatsCollector into separate slots by runtime type. Every counter update and
 * timing sample is then forwarded to whichever collectors are present, perf first, and most
 * setters write to both. Reads such as InstanceName, IsPORReplica, Category, NCacheLog,
 * StatsPublisher and GetCounterValue come only from the custom collector, and fall back to null,
 * false or 0 when it is absent. Collectors must be registered before setters and
 * InitializePerfCounters are called, because a call made while a slot is empty is dropped for that
 * slot and never replayed.
 */
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Extensibility.Statistics
{
    public class CachingModuleCombinedStatsCollector : ICachingModuleStatisticCounter
    {
        /// <summary>
        /// Set only by RegisterStatsCollector, so when non-null it always holds a
        /// CachingModulePerfStatsCollector. While it is null, every forwarded call skips the perf
        /// side.
        /// </summary>
        private ICachingModuleStatisticCounter _perfStatsCollector;
        /// <summary>
        /// Set only by RegisterStatsCollector, so when non-null it always holds a
        /// CachingModuleCustomStatsCollector. It is also the sole source for every value this class
        /// reads back.
        /// </summary>
        private ICachingModuleStatisticCounter _customStatsCollector;

        private ICachingModuleStatisticCounter PerfStatsCollector
        {
            get
            {
                return _perfStatsCollector;
            }

        }
        private ICachingModuleStatisticCounter CustomStatsCollector
        {
            get
            {
                return _customStatsCollector;
            }

        }

        /// <summary>
        /// Reading returns null when no custom collector is registered, even if a perf collector
        /// exists, while writing pushes the same name to both. The casts in the setter cannot yield
        /// null for a non-null slot, because registration stores only these two concrete types.
        /// </summary>
        public string InstanceName
        {
            get
            {
                return (CustomStatsCollector as CachingModuleCustomStatsCollector)?.InstanceName;
            }

            set
            {
                if(PerfStatsCollector != null)
                    (PerfStatsCollector as CachingModulePerfStatsCollector).InstanceName = value;

                if (CustomStatsCollector != null)
                    (CustomStatsCollector as CachingModuleCustomStatsCollector).InstanceName = value;
            }
        }

        /// <summary>
        /// Constant false; neither collector is consulted.
        /// </summary>
        public bool UserHasAccessRights
        {
            get { return false; }
        }

        /// <summary>
        /// The getter reflects only the custom collector, so with only a perf collector registered
        /// it reports false even right after being set to true.
        /// </summary>
        public bool IsPORReplica
        {
            get
            {
                if (CustomStatsCollector != null)
                {
                    return CustomStatsCollector.IsPORReplica;
                }

                return false;

            }
            set
            {

                if (PerfStatsCollector != null)
                    PerfStatsCollector.IsPORReplica = value;


                if (CustomStatsCollector != null)
                    CustomStatsCollector.IsPORReplica = value;

            }
        }
        /// <summary>
        /// Only the custom collector receives a publisher; the perf collector's StatsPublisher is
        /// never read or written here.
        /// </summary>
        public MetricsPublisher StatsPublisher
        {
            get
            {

                return CustomStatsCollector?.StatsPublisher;

            }
            set
            {
                if (CustomStatsCollector != null)
                    CustomStatsCollector.StatsPublisher = value;

            }
        }
        /// <summary>
        /// Like NCacheLog below, the value is written to both collectors but read back from the
        /// custom one, so the getter returns null without it.
        /// </summary>
        public Category Category
        {
            get
            {
                return CustomStatsCollector?.Category;
            }
            set
            {
                if (PerfStatsCollector != null)
                    PerfStatsCollector.Category = value;

                if (CustomStatsCollector != null)
                    CustomStatsCollector.Category = value;

            }
        }
        public ILogger NCacheLog
        {
            get
            {

                return CustomStatsCollector?.NCacheLog;
            }
            set
            {
                if (PerfStatsCollector != null)
                    PerfStatsCollector.NCacheLog = value;

                if (CustomStatsCollector != null)
                    CustomStatsCollector.NCacheLog = value;

            }
        }

        /// <summary>
        /// Delegates name building to the custom collector and returns null if none is registered;
        /// the perf collector is never asked.
        /// </summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            return CustomStatsCollector?.GetInstanceName(instanceName, port, inProc);
        }

        /// <summary>
        /// Classifies the argument by runtime type: a custom collector fills the custom slot, a
        /// perf collector fills the perf slot, and null or any other implementation is ignored.
        /// Registering a second collector of the same type replaces the first one without disposing
        /// it.
        /// </summary>
        public void RegisterStatsCollector(ICachingModuleStatisticCounter statsCollector)
        {
            if (statsCollector != null)
            {
                if (statsCollector as CachingModuleCustomStatsCollector != null)
                {
                    _customStatsCollector = statsCollector;
                }
                else if (statsCollector as CachingModulePerfStatsCollector != null)
                {
                    _perfStatsCollector = statsCollector;

                }
            }

        }

        /// <summary>
        /// Disposes the perf collector and then the custom one. The slots are not cleared, so later
        /// calls still reach the disposed instances.
        /// </summary>
        public void Dispose()
        {
            PerfStatsCollector?.Dispose();
            CustomStatsCollector?.Dispose();
        }
        /// <summary>
        /// Counter values come only from the custom collector. With just a perf collector
        /// registered, any counter name reads as 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            if (CustomStatsCollector != null)
                return CustomStatsCollector.GetCounterValue(counterName);

            return 0;
        }
        /// <summary>
        /// The caller's registerAsMonitorable is ignored. The custom collector is always
        /// initialised with false and the perf collector with true, so only the perf side registers
        /// as monitorable. The custom collector is initialised first.
        /// </summary>
        public void InitializePerfCounters(bool inproc, bool ModuleConfigured = true, bool registerAsMonitorable = true)
        {
            CustomStatsCollector?.InitializePerfCounters(inproc, ModuleConfigured, registerAsMonitorable: false);
            PerfStatsCollector?.InitializePerfCounters(inproc, ModuleConfigured, registerAsMonitorable: true);
        }

        /// <summary>
        /// This size update and the increments below all follow one pattern: the same value goes to
        /// each registered collector, perf first. Both collectors therefore see the same sequence
        /// of updates, but only if both were registered before the first update.
        /// </summary>
        public void SetModuleSize(long value)
        {
            PerfStatsCollector?.SetModuleSize(value);
            CustomStatsCollector?.SetModuleSize(value);
        }

        public void IncrementBucketsToSendCount(long count)
        {
            PerfStatsCollector?.IncrementBucketsToSendCount(count);
            CustomStatsCollector?.IncrementBucketsToSendCount(count);
        }

        public void IncrementBucketsToReceiveCount(long count)
        {
            PerfStatsCollector?.IncrementBucketsToReceiveCount(count);
            CustomStatsCollector?.IncrementBucketsToReceiveCount(count);
        }

        public void IncrementWriterQueueCount(long count)
        {
            PerfStatsCollector?.IncrementWriterQueueCount(count);
            CustomStatsCollector?.IncrementWriterQueueCount(count);
        }
        public void IncrementWriterReplicaQueueCount(long count)
        {
            PerfStatsCollector?.IncrementWriterReplicaQueueCount(count);
            CustomStatsCollector?.IncrementWriterReplicaQueueCount(count);
        }
        public void IncrementIndexesCount(long count)
        {
            PerfStatsCollector?.IncrementIndexesCount(count);
            CustomStatsCollector?.IncrementIndexesCount(count);
        }
        public void IncrementLiveInstancesCount(long count)
        {
            PerfStatsCollector?.IncrementLiveInstancesCount(count);
            CustomStatsCollector?.IncrementLiveInstancesCount(count);
        }
        /// <summary>
        /// Both overloads are forwarded as they are, so each collector handles the single-step
        /// increment and the counted one through its own matching overload.
        /// </summary>
        public void IncrementDocumentsCount()
        {
            PerfStatsCollector?.IncrementDocumentsCount();
            CustomStatsCollector?.IncrementDocumentsCount();
        }
        public void IncrementDocumentsCount(long count)
        {
            PerfStatsCollector?.IncrementDocumentsCount(count);
            CustomStatsCollector?.IncrementDocumentsCount(count);
        }

        public void IncrementCommitsOpCount()
        {
            PerfStatsCollector?.IncrementCommitsOpCount();
            CustomStatsCollector?.IncrementCommitsOpCount();
        }

        public void IncrementTotalIndexSize(long count)
        {
            PerfStatsCollector?.IncrementTotalIndexSize(count);
            CustomStatsCollector?.IncrementTotalIndexSize(count);
        }
        public void IncrementUpdatesPerSec()
        {
            PerfStatsCollector?.IncrementUpdatesPerSec();
            CustomStatsCollector?.IncrementUpdatesPerSec();
        }

        public void IncrementSearchesPerSec()
        {
            PerfStatsCollector?.IncrementSearchesPerSec();
            CustomStatsCollector?.IncrementSearchesPerSec();
        }

        public void IncrementFetchesPerSec()
        {
            PerfStatsCollector?.IncrementFetchesPerSec();
            CustomStatsCollector?.IncrementFetchesPerSec();
        }

        public void IncrementDeletesPerSec()
        {
            PerfStatsCollector?.IncrementDeletesPerSec();
            CustomStatsCollector?.IncrementDeletesPerSec();
        }

        public void IncrementRequestsPerSec()
        {
            PerfStatsCollector?.IncrementRequestsPerSec();
            CustomStatsCollector?.IncrementRequestsPerSec();
        }

        public void IncrementStateTransferPerSec()
        {
            PerfStatsCollector?.IncrementStateTransferPerSec();
            CustomStatsCollector?.IncrementStateTransferPerSec();
        }

        public void IncrementByUpdatesPerSec(long count)
        {
            PerfStatsCollector?.IncrementByUpdatesPerSec(count);
            CustomStatsCollector?.IncrementByUpdatesPerSec(count);
        }

        public void IncrementBySearchesPerSec(long count)
        {
            PerfStatsCollector?.IncrementBySearchesPerSec(count);
            CustomStatsCollector?.IncrementBySearchesPerSec(count);
        }

        public void IncrementByAdditionsPerSec(long count)
        {
            PerfStatsCollector?.IncrementByAdditionsPerSec(count);
            CustomStatsCollector?.IncrementByAdditionsPerSec(count);
        }
        
        public void IncrementByFetchesPerSec(long count)
        {
            PerfStatsCollector?.IncrementByFetchesPerSec(count);
            CustomStatsCollector?.IncrementByFetchesPerSec(count);
        }

        public void IncrementByDeletesPerSec(long count)
        {
            PerfStatsCollector?.IncrementByDeletesPerSec(count);
            CustomStatsCollector?.IncrementByDeletesPerSec(count);
        }

        public void IncrementByRequestsPerSec(long count)
        {
            PerfStatsCollector?.IncrementByRequestsPerSec(count);
            CustomStatsCollector?.IncrementByRequestsPerSec(count);
        }

        public void IncrementByStateTransferPerSec(long count)
        {
            PerfStatsCollector?.IncrementByStateTransferPerSec(count);
            CustomStatsCollector?.IncrementByStateTransferPerSec(count);
        }

        /// <summary>
        /// Begin and end samples reach the collectors in the same perf-then-custom order, so each
        /// collector times the span between its own begin and end. A collector registered between
        /// the two calls receives only the end.
        /// </summary>
        public void MsecPerSearchBeginSample()
        {
            PerfStatsCollector?.MsecPerSearchBeginSample();
            CustomStatsCollector?.MsecPerSearchBeginSample();
        }

        public void MsecPerSearchEndSample()
        {
            PerfStatsCollector?.MsecPerSearchEndSample();
            CustomStatsCollector?.MsecPerSearchEndSample();
        }

        public void MsecPerFetchBeginSample()
        {
            PerfStatsCollector?.MsecPerFetchBeginSample();
            CustomStatsCollector?.MsecPerFetchBeginSample();
        }

        public void MsecPerFetchEndSample()
        {
            PerfStatsCollector?.MsecPerFetchEndSample();
            CustomStatsCollector?.MsecPerFetchEndSample();
        }

        public void MsecPerWriteBeginSample()
        {
            PerfStatsCollector?.MsecPerWriteBeginSample();
            CustomStatsCollector?.MsecPerWriteBeginSample();
        }

        public void MsecPerWriteEndSample()
        {
            PerfStatsCollector?.MsecPerWriteEndSample();
            CustomStatsCollector?.MsecPerWriteEndSample();
        }

        public void MsecPerUpdateBeginSample()
        {
            PerfStatsCollector?.MsecPerUpdateBeginSample();
            CustomStatsCollector?.MsecPerUpdateBeginSample();
        }

        public void MsecPerUpdateEndSample()
        {
            PerfStatsCollector?.MsecPerUpdateEndSample();
            CustomStatsCollector?.MsecPerUpdateEndSample();
        }

        public void MsecPerDeleteBeginSample()
        {
            PerfStatsCollector?.MsecPerDeleteBeginSample();
            CustomStatsCollector?.MsecPerDeleteBeginSample();
        }

        public void MsecPerDeleteEndSample()
        {
            PerfStatsCollector?.MsecPerDeleteEndSample();
            CustomStatsCollector?.MsecPerDeleteEndSample();
        }                

        public void IncrementAdditionsPerSec()
        {
            PerfStatsCollector?.IncrementAdditionsPerSec();
            CustomStatsCollector?.IncrementAdditionsPerSec();
        }
    }
}
