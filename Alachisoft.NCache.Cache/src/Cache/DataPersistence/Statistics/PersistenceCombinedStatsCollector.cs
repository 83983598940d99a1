/*
 * Combines up to two persistence statistics collectors, one of the performance-counter kind and
 * one of the custom kind, behind one IPersistenceStatisticsCounter. Callers register each
 * collector via RegisterStatsCollector, and counter updates and most property setters are then
 * forwarded to whichever collectors are present, skipping absent ones. Reads come only from the
 * custom collector, so with only a perf collector registered the getters return null, false or 0.
 * Dispose passes disposal on to both.
 */
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Cache.DataPersistence.Statistics
{
    public class PersistenceCombinedStatsCollector : IPersistenceStatisticsCounter
    {
        /// <summary>
        /// Either field may stay null, and every member below checks for that before forwarding.
        /// </summary>
        private IPersistenceStatisticsCounter _perfStatsCollector;
        private IPersistenceStatisticsCounter _customStatsCollector;


        /// <summary>
        /// Keeps at most one collector of each kind: a second registration of the same kind
        /// replaces the first, and null or any other implementation is ignored.
        /// </summary>
        public void RegisterStatsCollector(IPersistenceStatisticsCounter statsCollector)
        {
            if (statsCollector != null)
            {
                if (statsCollector is PersistenceCustomStatsCollector)
                    _customStatsCollector = statsCollector as PersistenceCustomStatsCollector;
                else if (statsCollector is PersistencePerfStatsCollector)
                    _perfStatsCollector = statsCollector as PersistencePerfStatsCollector;
            }
        }
        private IPersistenceStatisticsCounter PerfStatsCollector { get { return _perfStatsCollector; } }
        private IPersistenceStatisticsCounter CustomStatsCollector { get { return _customStatsCollector; } }

        /// <summary>
        /// Disposes the perf collector before the custom one; the fields keep their references
        /// afterward, so later calls still reach the disposed collectors.
        /// </summary>
        public void Dispose()
        {
            PerfStatsCollector?.Dispose();
            CustomStatsCollector?.Dispose();
        }

        #region IStatisticsCounter

        public string InstanceName
        {
            get
            {
                // Returns null when no custom collector is registered, even if the perf collector
                // holds a name.
                return CustomStatsCollector?.InstanceName;
            }
            // Writes the same value to each registered collector; a collector registered after
            // this set does not receive it.
            set
            {
                if (PerfStatsCollector != null)
                {
                    PerfStatsCollector.InstanceName = value;
                }
                if (CustomStatsCollector != null)
                {
                    CustomStatsCollector.InstanceName = value;
                }
            }
        }

        public bool UserHasAccessRights
        {
            get
            {
                // Reports access as granted unconditionally; neither collector is consulted.
                return true;
            }
        }

        public bool IsPORReplica
        {
            get
            {
                // Only the custom collector is read; false is returned when it is absent.
                if (CustomStatsCollector != null)
                {
                    return CustomStatsCollector.IsPORReplica;
                }
                return false;
            }

            set
            {
                if (PerfStatsCollector != null)
                {
                    PerfStatsCollector.IsPORReplica = value;
                }
                if (CustomStatsCollector != null)
                {
                    CustomStatsCollector.IsPORReplica = value;
                }
            }
        }

        public Category Category
        {
            get
            {
                return CustomStatsCollector?.Category;
            }
            set
            {
                if (PerfStatsCollector != null)
                {
                    PerfStatsCollector.Category = value;
                }
                if (CustomStatsCollector != null)
                {
                    CustomStatsCollector.Category = value;
                }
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
                {
                    PerfStatsCollector.NCacheLog = value;
                }
                if (CustomStatsCollector != null)
                {
                    CustomStatsCollector.NCacheLog = value;
                }
            }
        }

        public MetricsPublisher StatsPublisher
        {
            get
            {
                return CustomStatsCollector?.StatsPublisher;
            }
            // Unlike the other setters, the publisher goes only to the custom collector; the perf
            // collector never receives it.
            set
            {
                if (CustomStatsCollector != null)
                {
                    CustomStatsCollector.StatsPublisher = value;
                }
            }
        }

        /// <summary>
        /// The caller's registerAsMonitorable value is not used: the assignment expressions in the
        /// arguments pass true to the custom collector and false to the perf collector. The custom
        /// collector is initialised first.
        /// </summary>
        public void InitializePersistencePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true)
        {
            CustomStatsCollector?.InitializePersistencePerfCounters(inproc, ModuleConfigured, registerAsMonitorable = true);
            PerfStatsCollector?.InitializePersistencePerfCounters(inproc, ModuleConfigured, registerAsMonitorable = false);
        }

        #endregion

        #region ICacheStatisticsCounter

        #region / --- Persistence Counters --- /

        /// <summary>
        /// Each update below forwards to the perf collector first, then the custom one, with
        /// arguments unchanged; if the first call throws, the second collector is not updated.
        /// </summary>
        public void SetPersistenceQueueCounter(long count)
        {
            PerfStatsCollector?.SetPersistenceQueueCounter(count);
            CustomStatsCollector?.SetPersistenceQueueCounter(count);
        }
        public void SetPersistenceQueueSizeStats(long count)
        {
            PerfStatsCollector?.SetPersistenceQueueSizeStats(count);
            CustomStatsCollector?.SetPersistenceQueueSizeStats(count);
        }
        public void IncrementMsecPerPersistenceReadOpSample(long value)
        {
            PerfStatsCollector?.IncrementMsecPerPersistenceReadOpSample(value);
            CustomStatsCollector?.IncrementMsecPerPersistenceReadOpSample(value);
        }
        public void IncrementMsecPerPersistenceReadOpSample(long value, long baseValue)
        {
            PerfStatsCollector?.IncrementMsecPerPersistenceReadOpSample(value, baseValue);
            CustomStatsCollector?.IncrementMsecPerPersistenceReadOpSample(value, baseValue);
        }
        public void IncrementMsecPerPersistenceWriteOpSample(long value)
        {
            PerfStatsCollector?.IncrementMsecPerPersistenceWriteOpSample(value);
            CustomStatsCollector?.IncrementMsecPerPersistenceWriteOpSample(value);
        }
        public void IncrementMsecPerPersistenceWriteOpSample(long value, long baseValue)
        {
            PerfStatsCollector?.IncrementMsecPerPersistenceWriteOpSample(value, baseValue);
            CustomStatsCollector?.IncrementMsecPerPersistenceWriteOpSample(value, baseValue);
        }
        public void IncrementPersistenceReadOpPerSec(long value = 1)
        {
            PerfStatsCollector?.IncrementPersistenceReadOpPerSec(value);
            CustomStatsCollector?.IncrementPersistenceReadOpPerSec(value);
        }
        public void IncrementPersistenceWriteOpPerSec(long value = 1)
        {
            PerfStatsCollector?.IncrementPersistenceWriteOpPerSec(value);
            CustomStatsCollector?.IncrementPersistenceWriteOpPerSec(value);
        }
        /// <summary>
        /// Begin and end calls reach both collectors alike, so each sees the same begin/end
        /// sequence the caller issues.
        /// </summary>
        public void MsecPerPersistenceReadOpBeginSample()
        {
            PerfStatsCollector?.MsecPerPersistenceReadOpBeginSample();
            CustomStatsCollector?.MsecPerPersistenceReadOpBeginSample();
        }
        public void MsecPerPersistenceReadOptEndSample()
        {
            PerfStatsCollector?.MsecPerPersistenceReadOptEndSample();
            CustomStatsCollector?.MsecPerPersistenceReadOptEndSample();
        }
        public void MsecPerPersistenceWriteOpBeginSample()
        {
            PerfStatsCollector?.MsecPerPersistenceWriteOpBeginSample();
            CustomStatsCollector?.MsecPerPersistenceWriteOpBeginSample();
        }
        public void MsecPerPersistenceWriteOptEndSample()
        {
            PerfStatsCollector?.MsecPerPersistenceWriteOptEndSample();
            CustomStatsCollector?.MsecPerPersistenceWriteOptEndSample();
        }
        /// <summary>
        /// No time is passed, so the value recorded comes from each collector itself.
        /// </summary>
        public void SetPersistenceLastReadTime()
        {
            PerfStatsCollector?.SetPersistenceLastReadTime();
            CustomStatsCollector?.SetPersistenceLastReadTime();
        }
        public void SetPersistenceLastWriteTime()
        {
            PerfStatsCollector?.SetPersistenceLastWriteTime();
            CustomStatsCollector?.SetPersistenceLastWriteTime();
        }

        #endregion
        #endregion

        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            // Returns null when no custom collector is registered.
            return this.CustomStatsCollector?.GetInstanceName(instanceName, port, inProc);
        }

        public double GetCounterValue(string counterName)
        {
            // The null-conditional call yields a nullable double, and ?? turns the
            // no-custom-collector case into 0.0 rather than null.
            return CustomStatsCollector?.GetCounterValue(counterName) ?? 0.0;
        }
    }
}
