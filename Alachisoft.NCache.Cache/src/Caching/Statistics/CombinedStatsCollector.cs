/*
 * Fans each statistics call out to as many as three collectors, so that one object of the shared
 * StatisticCounter type can feed a PerfStatsCollector, a CustomStatsCollector and an
 * OpenTelemetryStatsCollector together. RegisterStatsCollector places a collector into one private
 * slot chosen by its runtime type. Every other member then calls the slots that are non-null, and
 * the null-conditional operator skips any empty slot. Writes (increments, sets, resets, begin/end
 * samples and property setters) go to every registered collector, while reads ask the custom
 * collector first and, for counter values and instance names only, fall back to the OpenTelemetry
 * one. The three slots are the only state, so a collector sees only the calls made after it was
 * registered; earlier calls are not replayed.
 */
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using System;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// Because this class is a StatisticCounter itself, code that holds a StatisticCounter can use
    /// it in place of a single collector. Its Dispose also disposes every collector it holds,
    /// including a collector that other code still uses.
    /// </summary>
    public class CombinedStatsCollector : StatisticCounter, IDisposable
    {
        /// <summary>
        /// Each slot holds at most one collector of its kind. A slot stays null until
        /// RegisterStatsCollector receives a matching instance, and nothing in this class clears it
        /// afterwards, Dispose included.
        /// </summary>
        private StatisticCounter _perfStatsCollector;
        /// <summary>
        /// Filled only by a CustomStatsCollector instance; all getters and both lookup methods ask
        /// this slot first.
        /// </summary>
        private StatisticCounter _customStatsCollector;
        /// <summary>
        /// Filled only by an OpenTelemetryStatsCollector instance; it is the fallback for
        /// GetCounterValue and GetInstanceName.
        /// </summary>
        private StatisticCounter _openTelemetryStatsCollector;

        /// <summary>
        /// Stores the argument in the slot that matches its runtime type. A second collector of the
        /// same kind replaces the first without disposing it, and an object that matches none of
        /// the three types is dropped without an error. The checks run from top to bottom, so an
        /// object that matches more than one pattern lands only in the first matching slot.
        /// </summary>
        public void RegisterStatsCollector(StatisticCounter statsCollector)
        {
            // A null argument leaves every slot as it was, so passing null cannot clear a
            // registration.
            if (statsCollector is null)
                return;

            // The custom type is tested first. For example, registering a CustomStatsCollector and
            // then a PerfStatsCollector fills two slots, while registering two
            // CustomStatsCollector instances keeps only the second.
            if (statsCollector is CustomStatsCollector stats)
            {
                _customStatsCollector = statsCollector;
            }
            else if(statsCollector is PerfStatsCollector stats1)
            {
                _perfStatsCollector = statsCollector;
            }
            else if(statsCollector is OpenTelemetryStatsCollector stats2) 
            {
                _openTelemetryStatsCollector = statsCollector;
            }
        }

        /// <summary>
        /// These private views are read on every call, so each forwarding member uses whatever
        /// collector is registered at the moment it runs.
        /// </summary>
        private StatisticCounter PerfStatsCollector => _perfStatsCollector;
        private StatisticCounter CustomStatsCollector => _customStatsCollector;
        private StatisticCounter OpenTelemetryStatsCollector => _openTelemetryStatsCollector;
        #region Counter Properties

        /// <summary>
        /// Reads come only from the custom collector. For example, with only a PerfStatsCollector
        /// registered, setting InstanceName to "a" and reading it back returns null.
        /// </summary>
        public string InstanceName
        {
            get
            {
                return CustomStatsCollector?.InstanceName;
            }
            // Writes reach every registered collector so that all of them report under one name. A
            // collector registered after this setter runs keeps its own value, so set the name
            // after registration.
            set
            {
                if (PerfStatsCollector is not null)
                    PerfStatsCollector.InstanceName = value;

                if (CustomStatsCollector is not null)
                    CustomStatsCollector.InstanceName = value;

                if (OpenTelemetryStatsCollector is not null)
                    OpenTelemetryStatsCollector.InstanceName = value;
            }
        }

        /// <summary>
        /// True when any registered collector reports access rights. Comparing with == true treats
        /// an empty slot as false, so the result is false when no collector is registered. The ||
        /// operator stops at the first collector that answers true.
        /// </summary>
        public bool UserHasAccessRights
        {
            get
            {
                return CustomStatsCollector?.UserHasAccessRights == true
                    || PerfStatsCollector?.UserHasAccessRights == true
                    || OpenTelemetryStatsCollector?.UserHasAccessRights == true;
            }
        }

        /// <summary>
        /// The getter returns false when no custom collector is registered, even if the other
        /// collectors were set to true.
        /// </summary>
        public bool IsPORReplica
        {
            get { return CustomStatsCollector is not null && CustomStatsCollector.IsPORReplica; }
            // Sends the flag to all three slots, so every registered collector agrees after this
            // call.
            set
            {
                if (PerfStatsCollector is not null)
                    PerfStatsCollector.IsPORReplica = value;

                if (CustomStatsCollector is not null)
                    CustomStatsCollector.IsPORReplica = value;

                if (OpenTelemetryStatsCollector is not null)
                    OpenTelemetryStatsCollector.IsPORReplica = value;
            }
        }
        /// <summary>
        /// Unlike the other setters, this one updates only the custom and OpenTelemetry collectors,
        /// so a registered PerfStatsCollector never receives a publisher through this property.
        /// </summary>
        public MetricsPublisher StatsPublisher
        {
            // Returns null when no custom collector is registered, even when the OpenTelemetry
            // collector holds a publisher.
            get { return CustomStatsCollector?.StatsPublisher; }
            set
            {
                if (CustomStatsCollector is not null)
                    CustomStatsCollector.StatsPublisher = value;

                if (OpenTelemetryStatsCollector is not null)
                    OpenTelemetryStatsCollector.StatsPublisher = value;
            }
        }

        /// <summary>
        /// Reads come from the custom collector and writes go to all three. A collector registered
        /// after the assignment does not receive the category.
        /// </summary>
        public Category Category
        {
            get { return CustomStatsCollector?.Category; }
            set
            {
                if (PerfStatsCollector is not null)
                    PerfStatsCollector.Category = value;

                if (CustomStatsCollector is not null)
                    CustomStatsCollector.Category = value;

                if (OpenTelemetryStatsCollector is not null)
                    OpenTelemetryStatsCollector.Category = value;
            }
        }

        /// <summary>
        /// The getter returns the custom collector's logger, or null when that slot is empty. It
        /// never returns a logger that only the other collectors hold, so after registering
        /// collectors, assign the logger through this setter to reach all of them.
        /// </summary>
        public ILogger NCacheLog
        {
            get { return CustomStatsCollector?.NCacheLog; }
            set
            {
                if (PerfStatsCollector is not null)
                    PerfStatsCollector.NCacheLog = value;

                if (CustomStatsCollector is not null)
                    CustomStatsCollector.NCacheLog = value;

                if (OpenTelemetryStatsCollector is not null)
                    OpenTelemetryStatsCollector.NCacheLog = value;
            }
        }

        #endregion Counter Properties

        #region Counter Methods

        /// <summary>
        /// Passes inproc and ModuleConfigured unchanged to each registered collector, with a fixed
        /// third argument for each: true for the custom and OpenTelemetry collectors and false for
        /// the PerfStatsCollector. Unlike most members here, the custom collector is called first,
        /// then the perf collector, then the OpenTelemetry one.
        /// </summary>
        public void InitializePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true)
        {
            CustomStatsCollector?.InitializePerfCounters(inproc, ModuleConfigured, true);
            PerfStatsCollector?.InitializePerfCounters(inproc, ModuleConfigured, false);
            OpenTelemetryStatsCollector?.InitializePerfCounters(inproc, ModuleConfigured, true);
        }

        /// <summary>
        /// Each collector receives the same value, which is neither split nor summed. For example,
        /// with two collectors registered, a call with 10 gives each of them 10.
        /// </summary>
        public void CombinedPerSec(long value)
        {
            PerfStatsCollector?.CombinedPerSec(value); ;
            CustomStatsCollector?.CombinedPerSec(value);
            OpenTelemetryStatsCollector?.CombinedPerSec(value);
        }

        /// <summary>
        /// The decrement calls mirror the increment calls further down. A collector registered
        /// between an increment and its matching decrement receives only the decrement.
        /// </summary>
        public void DecrementRunningReaders()
        {
            PerfStatsCollector?.DecrementRunningReaders();
            CustomStatsCollector?.DecrementRunningReaders();
            OpenTelemetryStatsCollector?.DecrementRunningReaders();
        }

        /// <summary>
        /// Pairs with IncrementRunningTasks and IncrementRunningTasksBy; this class keeps no count
        /// of its own to check against.
        /// </summary>
        public void DecrementRunningTasks()
        {
            PerfStatsCollector?.DecrementRunningTasks();
            CustomStatsCollector?.DecrementRunningTasks();
            OpenTelemetryStatsCollector?.DecrementRunningTasks();
        }

        /// <summary>
        /// Pairs with IncrementWaitingTasks and IncrementWaitingTasksBy, and like them is passed
        /// straight through.
        /// </summary>
        public void DecrementWaitingTasks()
        {
            PerfStatsCollector?.DecrementWaitingTasks();
            CustomStatsCollector?.DecrementWaitingTasks();
            OpenTelemetryStatsCollector?.DecrementWaitingTasks();
        }

        /// <summary>
        /// Forwarded under the same name, lower-case first letter included, to each collector's
        /// method of that name.
        /// </summary>
        public void decrementWBFailureRetryCounter()
        {
            PerfStatsCollector?.decrementWBFailureRetryCounter();
            CustomStatsCollector?.decrementWBFailureRetryCounter();
            OpenTelemetryStatsCollector?.decrementWBFailureRetryCounter();
        }

        /// <summary>
        /// Disposes the collectors in perf, custom, OpenTelemetry order but leaves the slots set,
        /// so later calls on this object still reach the disposed collectors. If one Dispose
        /// throws, the collectors after it are not disposed.
        /// </summary>
        public void Dispose()
        {
            PerfStatsCollector?.Dispose();
            CustomStatsCollector?.Dispose();
            OpenTelemetryStatsCollector?.Dispose();
        }

        /// <summary>
        /// Reads from exactly one collector: the custom one if it is registered, otherwise the
        /// OpenTelemetry one, otherwise none. The PerfStatsCollector is never asked, so with only
        /// that collector registered every counter name reads 0. How an unknown counterName is
        /// handled depends entirely on the collector that answers.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            if(CustomStatsCollector is not null ) 
                return CustomStatsCollector.GetCounterValue(counterName);

            if(OpenTelemetryStatsCollector is not null) 
                return OpenTelemetryStatsCollector.GetCounterValue(counterName);

            // Zero is returned for every name when neither the custom nor the OpenTelemetry slot
            // is filled.
            return 0;
        }

        /// <summary>
        /// Uses the same order as GetCounterValue: the custom collector, then the OpenTelemetry
        /// one. The arguments reach only the collector that answers.
        /// </summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            if (CustomStatsCollector is not null)
                return CustomStatsCollector.GetInstanceName(instanceName, port, inProc);

            if (OpenTelemetryStatsCollector is not null)
                return OpenTelemetryStatsCollector.GetInstanceName(instanceName, port, inProc);

            // Null means neither slot is filled, so a caller that uses the result as a name has to
            // handle null.
            return null;
        }

        /// <summary>
        /// This parameterless increment and IncrementByAddPerSecStats forward the same way and
        /// differ only in the amount given to each collector.
        /// </summary>
        public void IncrementAddPerSecStats()
        {
            PerfStatsCollector?.IncrementAddPerSecStats();
            CustomStatsCollector?.IncrementAddPerSecStats();
            OpenTelemetryStatsCollector?.IncrementAddPerSecStats();
        }

        /// <summary>
        /// The value is forwarded unchanged; this class does no averaging, so any average is
        /// computed by each collector.
        /// </summary>
        public void IncrementAvgQuerySize(long value)
        {
            PerfStatsCollector?.IncrementAvgQuerySize(value);
            CustomStatsCollector?.IncrementAvgQuerySize(value);
            OpenTelemetryStatsCollector?.IncrementAvgQuerySize(value);
        }

        /// <summary>
        /// Takes an int count, unlike the long used by most members here, and passes it on as an
        /// int.
        /// </summary>
        public void IncrementBridgeOperationsReceived(int count)
        {
            PerfStatsCollector?.IncrementBridgeOperationsReceived(count);
            CustomStatsCollector?.IncrementBridgeOperationsReceived(count);
            OpenTelemetryStatsCollector?.IncrementBridgeOperationsReceived(count);
        }

        /// <summary>
        /// This per-second form takes the same int count as IncrementBridgeOperationsReceived; a
        /// caller that wants both counters updated makes both calls.
        /// </summary>
        public void IncrementBridgeOperationsReceivedPerSec(int count)
        {
            PerfStatsCollector?.IncrementBridgeOperationsReceivedPerSec(count);
            CustomStatsCollector?.IncrementBridgeOperationsReceivedPerSec(count);
            OpenTelemetryStatsCollector?.IncrementBridgeOperationsReceivedPerSec(count);
        }

        /// <summary>
        /// The sent-side counterpart of IncrementBridgeOperationsReceived, also with an int count.
        /// </summary>
        public void IncrementBridgeOperationsSent(int count)
        {
            PerfStatsCollector?.IncrementBridgeOperationsSent(count);
            CustomStatsCollector?.IncrementBridgeOperationsSent(count);
            OpenTelemetryStatsCollector?.IncrementBridgeOperationsSent(count);
        }

        /// <summary>
        /// As with the received side, the total counter and the per-second counter are separate
        /// calls.
        /// </summary>
        public void IncrementBridgeOperationsSentPerSec(int count)
        {
            PerfStatsCollector?.IncrementBridgeOperationsSentPerSec(count);
            CustomStatsCollector?.IncrementBridgeOperationsSentPerSec(count);
            OpenTelemetryStatsCollector?.IncrementBridgeOperationsSentPerSec(count);
        }

        /// <summary>
        /// The amount goes unchanged to every registered collector. For example, a value of 5 with
        /// three collectors adds 5 to each of them, not 15 in total.
        /// </summary>
        public void IncrementByAddPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByAddPerSecStats(value);
            CustomStatsCollector?.IncrementByAddPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByAddPerSecStats(value);
        }

        public void IncrementByDelPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByDelPerSecStats(value);
            CustomStatsCollector?.IncrementByDelPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByDelPerSecStats(value);
        }

        /// <summary>
        /// Takes an explicit amount; IncrementGetPerSecStats is the single-step form.
        /// </summary>
        public void IncrementByGetPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByGetPerSecStats(value);
            CustomStatsCollector?.IncrementByGetPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByGetPerSecStats(value);
        }

        public void IncrementByHitsPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByHitsPerSecStats(value);
            CustomStatsCollector?.IncrementByHitsPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByHitsPerSecStats(value);
        }

        /// <summary>
        /// The ratio base and the ratio value are forwarded by separate calls, so a collector
        /// registered between those two calls receives only one of them.
        /// </summary>
        public void IncrementByHitsRatioPerSecBaseStats(long value)
        {
            PerfStatsCollector?.IncrementByHitsRatioPerSecBaseStats(value);
            CustomStatsCollector?.IncrementByHitsRatioPerSecBaseStats(value);
            OpenTelemetryStatsCollector?.IncrementByHitsRatioPerSecBaseStats(value);
        }

        /// <summary>
        /// The value side of the hit ratio; pairs with IncrementByHitsRatioPerSecBaseStats above.
        /// </summary>
        public void IncrementByHitsRatioPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByHitsRatioPerSecStats(value);
            CustomStatsCollector?.IncrementByHitsRatioPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByHitsRatioPerSecStats(value);
        }

        public void IncrementByMissPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByMissPerSecStats(value);
            CustomStatsCollector?.IncrementByMissPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByMissPerSecStats(value);
        }

        public void IncrementByUpdPerSecStats(long value)
        {
            PerfStatsCollector?.IncrementByUpdPerSecStats(value);
            CustomStatsCollector?.IncrementByUpdPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementByUpdPerSecStats(value);
        }

        /// <summary>
        /// The count is passed through unchanged to each collector.
        /// </summary>
        public void IncrementCacheLastAccessCountStats(long count)
        {
            PerfStatsCollector?.IncrementCacheLastAccessCountStats(count);
            CustomStatsCollector?.IncrementCacheLastAccessCountStats(count);
            OpenTelemetryStatsCollector?.IncrementCacheLastAccessCountStats(count);
        }

        /// <summary>
        /// Single-step form of IncrementCacheSizeBy; SetCacheSize further down forwards a value of
        /// its own instead of an increment.
        /// </summary>
        public void IncrementCacheSize()
        {
            PerfStatsCollector?.IncrementCacheSize();
            CustomStatsCollector?.IncrementCacheSize();
            OpenTelemetryStatsCollector?.IncrementCacheSize();
        }

        public void IncrementCacheSizeBy(long value)
        {
            PerfStatsCollector?.IncrementCacheSizeBy(value);
            CustomStatsCollector?.IncrementCacheSizeBy(value);
            OpenTelemetryStatsCollector?.IncrementCacheSizeBy(value);
        }

        public void IncrementCombinedPerSecRate()
        {
            PerfStatsCollector?.IncrementCombinedPerSecRate();
            CustomStatsCollector?.IncrementCombinedPerSecRate();
            OpenTelemetryStatsCollector?.IncrementCombinedPerSecRate();
        }

        /// <summary>
        /// IncrementCountStats and IncrementCountStatsBy both take a long and forward it unchanged.
        /// Nothing here tells them apart, so the difference lies only in the collector methods they
        /// reach.
        /// </summary>
        public void IncrementCountStats(long count)
        {
            PerfStatsCollector?.IncrementCountStats(count);
            CustomStatsCollector?.IncrementCountStats(count);
            OpenTelemetryStatsCollector?.IncrementCountStats(count);
        }

        public void IncrementCountStatsBy(long count)
        {
            PerfStatsCollector?.IncrementCountStatsBy(count);
            CustomStatsCollector?.IncrementCountStatsBy(count);
            OpenTelemetryStatsCollector?.IncrementCountStatsBy(count);
        }

        /// <summary>
        /// Single-step form; IncrementDataBalPerSecStatsBy takes an explicit amount.
        /// </summary>
        public void IncrementDataBalPerSecStats()
        {
            PerfStatsCollector?.IncrementDataBalPerSecStats();
            CustomStatsCollector?.IncrementDataBalPerSecStats();
            OpenTelemetryStatsCollector?.IncrementDataBalPerSecStats();
        }

        public void IncrementDataBalPerSecStatsBy(long value)
        {
            PerfStatsCollector?.IncrementDataBalPerSecStatsBy(value);
            CustomStatsCollector?.IncrementDataBalPerSecStatsBy(value);
            OpenTelemetryStatsCollector?.IncrementDataBalPerSecStatsBy(value);
        }

        /// <summary>
        /// This parameterless overload and the int overload below each reach the collectors'
        /// overload of the same shape.
        /// </summary>
        public void IncrementDelPerSecStats()
        {
            PerfStatsCollector?.IncrementDelPerSecStats();
            CustomStatsCollector?.IncrementDelPerSecStats();
            OpenTelemetryStatsCollector?.IncrementDelPerSecStats();
        }

        /// <summary>
        /// C# picks this overload whenever an argument is given; the int is passed on as an int,
        /// not widened to a long.
        /// </summary>
        public void IncrementDelPerSecStats(int value)
        {
            PerfStatsCollector?.IncrementDelPerSecStats(value);
            CustomStatsCollector?.IncrementDelPerSecStats(value);
            OpenTelemetryStatsCollector?.IncrementDelPerSecStats(value);
        }

        /// <summary>
        /// Single-step form; IncrementDSFailedOpsPerSecBy takes an explicit amount.
        /// </summary>
        public void IncrementDSFailedOpsPerSec()
        {
            PerfStatsCollector?.IncrementDSFailedOpsPerSec();
            CustomStatsCollector?.IncrementDSFailedOpsPerSec();
            OpenTelemetryStatsCollector?.IncrementDSFailedOpsPerSec();
        }

        public void IncrementDSFailedOpsPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementDSFailedOpsPerSecBy(value);
            CustomStatsCollector?.IncrementDSFailedOpsPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementDSFailedOpsPerSecBy(value);
        }

        /// <summary>
        /// Single-step form; IncrementDSUpdatePerSecBy takes an explicit amount.
        /// </summary>
        public void IncrementDSUpdatePerSec()
        {
            PerfStatsCollector?.IncrementDSUpdatePerSec();
            CustomStatsCollector?.IncrementDSUpdatePerSec();
            OpenTelemetryStatsCollector?.IncrementDSUpdatePerSec();
        }

        public void IncrementDSUpdatePerSecBy(long value)
        {
            PerfStatsCollector?.IncrementDSUpdatePerSecBy(value);
            CustomStatsCollector?.IncrementDSUpdatePerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementDSUpdatePerSecBy(value);
        }

        /// <summary>
        /// Single-step form; SetEvictionIndexSize further down forwards a value of its own instead.
        /// </summary>
        public void IncrementEvictionIndexSize()
        {
            PerfStatsCollector?.IncrementEvictionIndexSize();
            CustomStatsCollector?.IncrementEvictionIndexSize();
            OpenTelemetryStatsCollector?.IncrementEvictionIndexSize();
        }

        public void IncrementEvictionIndexSizeBy(long value)
        {
            PerfStatsCollector?.IncrementEvictionIndexSizeBy(value);
            CustomStatsCollector?.IncrementEvictionIndexSizeBy(value);
            OpenTelemetryStatsCollector?.IncrementEvictionIndexSizeBy(value);
        }

        /// <summary>
        /// Single-step form; IncrementEvictPerSecStatsBy takes an explicit amount.
        /// </summary>
        public void IncrementEvictPerSecStats()
        {
            PerfStatsCollector?.IncrementEvictPerSecStats();
            CustomStatsCollector?.IncrementEvictPerSecStats();
            OpenTelemetryStatsCollector?.IncrementEvictPerSecStats();
        }

        public void IncrementEvictPerSecStatsBy(long value)
        {
            PerfStatsCollector?.IncrementEvictPerSecStatsBy(value);
            CustomStatsCollector?.IncrementEvictPerSecStatsBy(value);
            OpenTelemetryStatsCollector?.IncrementEvictPerSecStatsBy(value);
        }

        /// <summary>
        /// Single-step form; IncrementExpiryPerSecStatsBy takes an explicit amount.
        /// </summary>
        public void IncrementExpiryPerSecStats()
        {
            PerfStatsCollector?.IncrementExpiryPerSecStats();
            CustomStatsCollector?.IncrementExpiryPerSecStats();
            OpenTelemetryStatsCollector?.IncrementExpiryPerSecStats();
        }

        public void IncrementExpiryPerSecStatsBy(long value)
        {
            PerfStatsCollector?.IncrementExpiryPerSecStatsBy(value);
            CustomStatsCollector?.IncrementExpiryPerSecStatsBy(value);
            OpenTelemetryStatsCollector?.IncrementExpiryPerSecStatsBy(value);
        }

        public void IncrementGetPerSecStats()
        {
            PerfStatsCollector?.IncrementGetPerSecStats();
            CustomStatsCollector?.IncrementGetPerSecStats();
            OpenTelemetryStatsCollector?.IncrementGetPerSecStats();
        }

        /// <summary>
        /// Single-step form; SetGroupIndexSize further down forwards a value of its own instead.
        /// </summary>
        public void IncrementGroupIndexSize()
        {
            PerfStatsCollector?.IncrementGroupIndexSize();
            CustomStatsCollector?.IncrementGroupIndexSize();
            OpenTelemetryStatsCollector?.IncrementGroupIndexSize();
        }

        public void IncrementGroupIndexSizeBy(long value)
        {
            PerfStatsCollector?.IncrementGroupIndexSizeBy(value);
            CustomStatsCollector?.IncrementGroupIndexSizeBy(value);
            OpenTelemetryStatsCollector?.IncrementGroupIndexSizeBy(value);
        }

        /// <summary>
        /// Single-step form of IncrementByHitsPerSecStats; a cache miss is forwarded through
        /// IncrementMissPerSecStats instead.
        /// </summary>
        public void IncrementHitsPerSecStats()
        {
            PerfStatsCollector?.IncrementHitsPerSecStats();
            CustomStatsCollector?.IncrementHitsPerSecStats();
            OpenTelemetryStatsCollector?.IncrementHitsPerSecStats();
        }

        /// <summary>
        /// The parameterless base and value increments below are forwarded as separate calls, like
        /// their IncrementBy forms.
        /// </summary>
        public void IncrementHitsRatioPerSecBaseStats()
        {
            PerfStatsCollector?.IncrementHitsRatioPerSecBaseStats();
            CustomStatsCollector?.IncrementHitsRatioPerSecBaseStats();
            OpenTelemetryStatsCollector?.IncrementHitsRatioPerSecBaseStats();
        }

        public void IncrementHitsRatioPerSecStats()
        {
            PerfStatsCollector?.IncrementHitsRatioPerSecStats();
            CustomStatsCollector?.IncrementHitsRatioPerSecStats();
            OpenTelemetryStatsCollector?.IncrementHitsRatioPerSecStats();
        }

        /// <summary>
        /// The rate form; MappedPerSec further down passes an explicit value.
        /// </summary>
        public void IncrementMappedPerSecRate()
        {
            PerfStatsCollector?.IncrementMappedPerSecRate();
            CustomStatsCollector?.IncrementMappedPerSecRate();
            OpenTelemetryStatsCollector?.IncrementMappedPerSecRate();
        }

        /// <summary>
        /// Parameterless overload; the long overload below passes an explicit amount.
        /// </summary>
        public void IncrementMessageDeliverPerSec()
        {
            PerfStatsCollector?.IncrementMessageDeliverPerSec();
            CustomStatsCollector?.IncrementMessageDeliverPerSec();
            OpenTelemetryStatsCollector?.IncrementMessageDeliverPerSec();
        }

        public void IncrementMessageDeliverPerSec(long value)
        {
            PerfStatsCollector?.IncrementMessageDeliverPerSec(value);
            CustomStatsCollector?.IncrementMessageDeliverPerSec(value);
            OpenTelemetryStatsCollector?.IncrementMessageDeliverPerSec(value);
        }

        /// <summary>
        /// Only a long overload exists for expired messages, so callers always give the amount.
        /// </summary>
        public void IncrementMessageExpiredPerSec(long value)
        {
            PerfStatsCollector?.IncrementMessageExpiredPerSec(value);
            CustomStatsCollector?.IncrementMessageExpiredPerSec(value);
            OpenTelemetryStatsCollector?.IncrementMessageExpiredPerSec(value);
        }

        /// <summary>
        /// An omitted count is filled in as 1 at the call site, and that 1 is what each collector
        /// receives, whatever default the collectors declare themselves.
        /// </summary>
        public void IncrementMessagePublishedPerSec(long count = 1)
        {
            PerfStatsCollector?.IncrementMessagePublishedPerSec(count);
            CustomStatsCollector?.IncrementMessagePublishedPerSec(count);
            OpenTelemetryStatsCollector?.IncrementMessagePublishedPerSec(count);
        }

        /// <summary>
        /// The count is passed to every collector without any check of its range.
        /// </summary>
        public void IncrementMirrorQueueSizeStats(long count)
        {
            PerfStatsCollector?.IncrementMirrorQueueSizeStats(count);
            CustomStatsCollector?.IncrementMirrorQueueSizeStats(count);
            OpenTelemetryStatsCollector?.IncrementMirrorQueueSizeStats(count);
        }

        public void IncrementMissPerSecStats()
        {
            PerfStatsCollector?.IncrementMissPerSecStats();
            CustomStatsCollector?.IncrementMissPerSecStats();
            OpenTelemetryStatsCollector?.IncrementMissPerSecStats();
        }

        /// <summary>
        /// Despite the Msec name, this is a plain forward of the given count; no timing is measured
        /// here.
        /// </summary>
        public void IncrementMsecPerMessagePublish(long count)
        {
            PerfStatsCollector?.IncrementMsecPerMessagePublish(count);
            CustomStatsCollector?.IncrementMsecPerMessagePublish(count);
            OpenTelemetryStatsCollector?.IncrementMsecPerMessagePublish(count);
        }

        /// <summary>
        /// Single-step form; IncrementQueryIndexSizeBy and SetQueryIndexSize also exist for
        /// explicit amounts and values.
        /// </summary>
        public void IncrementQueryIndexSize()
        {
            PerfStatsCollector?.IncrementQueryIndexSize();
            CustomStatsCollector?.IncrementQueryIndexSize();
            OpenTelemetryStatsCollector?.IncrementQueryIndexSize();
        }

        public void IncrementQueryIndexSizeBy(long value)
        {
            PerfStatsCollector?.IncrementQueryIndexSizeBy(value);
            CustomStatsCollector?.IncrementQueryIndexSizeBy(value);
            OpenTelemetryStatsCollector?.IncrementQueryIndexSizeBy(value);
        }

        /// <summary>
        /// Single-step form; SetQueryPerSec further down forwards a value of its own instead.
        /// </summary>
        public void IncrementQueryPerSec()
        {
            PerfStatsCollector?.IncrementQueryPerSec();
            CustomStatsCollector?.IncrementQueryPerSec();
            OpenTelemetryStatsCollector?.IncrementQueryPerSec();
        }

        public void IncrementQueryPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementQueryPerSecBy(value);
            CustomStatsCollector?.IncrementQueryPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementQueryPerSecBy(value);
        }

        /// <summary>
        /// Single-step form; IncrementReadThruPerSecBy takes an explicit amount.
        /// </summary>
        public void IncrementReadThruPerSec()
        {
            PerfStatsCollector?.IncrementReadThruPerSec();
            CustomStatsCollector?.IncrementReadThruPerSec();
            OpenTelemetryStatsCollector?.IncrementReadThruPerSec();
        }

        public void IncrementReadThruPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementReadThruPerSecBy(value);
            CustomStatsCollector?.IncrementReadThruPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementReadThruPerSecBy(value);
        }

        /// <summary>
        /// The rate form; ReducedPerSec further down passes an explicit value.
        /// </summary>
        public void IncrementReducedPerSecRate()
        {
            PerfStatsCollector?.IncrementReducedPerSecRate();
            CustomStatsCollector?.IncrementReducedPerSecRate();
            OpenTelemetryStatsCollector?.IncrementReducedPerSecRate();
        }

        /// <summary>
        /// The running-readers count is raised here and lowered by DecrementRunningReaders; the two
        /// calls are forwarded independently.
        /// </summary>
        public void IncrementRunningReaders()
        {
            PerfStatsCollector?.IncrementRunningReaders();
            CustomStatsCollector?.IncrementRunningReaders();
            OpenTelemetryStatsCollector?.IncrementRunningReaders();
        }

        /// <summary>
        /// Three ways reach the running-task counter: this single step, IncrementRunningTasksBy and
        /// RunningTasksCount. All three are passed straight through.
        /// </summary>
        public void IncrementRunningTasks()
        {
            PerfStatsCollector?.IncrementRunningTasks();
            CustomStatsCollector?.IncrementRunningTasks();
            OpenTelemetryStatsCollector?.IncrementRunningTasks();
        }

        public void IncrementRunningTasksBy(long value)
        {
            PerfStatsCollector?.IncrementRunningTasksBy(value);
            CustomStatsCollector?.IncrementRunningTasksBy(value);
            OpenTelemetryStatsCollector?.IncrementRunningTasksBy(value);
        }

        /// <summary>
        /// The count is passed to every collector without any check of its range.
        /// </summary>
        public void IncrementSlidingIndexQueueSizeStats(long count)
        {
            PerfStatsCollector?.IncrementSlidingIndexQueueSizeStats(count);
            CustomStatsCollector?.IncrementSlidingIndexQueueSizeStats(count);
            OpenTelemetryStatsCollector?.IncrementSlidingIndexQueueSizeStats(count);
        }

        /// <summary>
        /// Single-step form; ResetStateTransferPerfmonCounter further down forwards the reset for
        /// the same area.
        /// </summary>
        public void IncrementStateTxfrPerSecStats()
        {
            PerfStatsCollector?.IncrementStateTxfrPerSecStats();
            CustomStatsCollector?.IncrementStateTxfrPerSecStats();
            OpenTelemetryStatsCollector?.IncrementStateTxfrPerSecStats();
        }

        public void IncrementStateTxfrPerSecStatsBy(long value)
        {
            PerfStatsCollector?.IncrementStateTxfrPerSecStatsBy(value);
            CustomStatsCollector?.IncrementStateTxfrPerSecStatsBy(value);
            OpenTelemetryStatsCollector?.IncrementStateTxfrPerSecStatsBy(value);
        }

        /// <summary>
        /// Single-step form of IncrementByUpdPerSecStats.
        /// </summary>
        public void IncrementUpdPerSecStats()
        {
            PerfStatsCollector?.IncrementUpdPerSecStats();
            CustomStatsCollector?.IncrementUpdPerSecStats();
            OpenTelemetryStatsCollector?.IncrementUpdPerSecStats();
        }

        /// <summary>
        /// Paired with DecrementWaitingTasks; WaitingTasksCount further down forwards an explicit
        /// count.
        /// </summary>
        public void IncrementWaitingTasks()
        {
            PerfStatsCollector?.IncrementWaitingTasks();
            CustomStatsCollector?.IncrementWaitingTasks();
            OpenTelemetryStatsCollector?.IncrementWaitingTasks();
        }

        public void IncrementWaitingTasksBy(long value)
        {
            PerfStatsCollector?.IncrementWaitingTasksBy(value);
            CustomStatsCollector?.IncrementWaitingTasksBy(value);
            OpenTelemetryStatsCollector?.IncrementWaitingTasksBy(value);
        }

        /// <summary>
        /// Forwarded with no argument; the eviction rate for the write-behind path has no By form
        /// here.
        /// </summary>
        public void IncrementWBEvictionRate()
        {
            PerfStatsCollector?.IncrementWBEvictionRate();
            CustomStatsCollector?.IncrementWBEvictionRate();
            OpenTelemetryStatsCollector?.IncrementWBEvictionRate();
        }

        /// <summary>
        /// Single-step form; IncrementWriteBehindPerSecBy takes an explicit amount.
        /// </summary>
        public void IncrementWriteBehindPerSec()
        {
            PerfStatsCollector?.IncrementWriteBehindPerSec();
            CustomStatsCollector?.IncrementWriteBehindPerSec();
            OpenTelemetryStatsCollector?.IncrementWriteBehindPerSec();
        }

        public void IncrementWriteBehindPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementWriteBehindPerSecBy(value);
            CustomStatsCollector?.IncrementWriteBehindPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementWriteBehindPerSecBy(value);
        }

        /// <summary>
        /// Single-step form; IncrementWriteThruPerSecBy takes an explicit amount.
        /// </summary>
        public void IncrementWriteThruPerSec()
        {
            PerfStatsCollector?.IncrementWriteThruPerSec();
            CustomStatsCollector?.IncrementWriteThruPerSec();
            OpenTelemetryStatsCollector?.IncrementWriteThruPerSec();
        }

        public void IncrementWriteThruPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementWriteThruPerSecBy(value);
            CustomStatsCollector?.IncrementWriteThruPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementWriteThruPerSecBy(value);
        }

        /// <summary>
        /// Passes the explicit value that IncrementMappedPerSecRate leaves out.
        /// </summary>
        public void MappedPerSec(long value)
        {
            PerfStatsCollector?.MappedPerSec(value);
            CustomStatsCollector?.MappedPerSec(value);
            OpenTelemetryStatsCollector?.MappedPerSec(value);
        }

        /// <summary>
        /// Begin and End calls are forwarded separately, and no timing is kept here; each collector
        /// matches the pair itself. A collector therefore has to be registered before the Begin
        /// call to see a matched pair.
        /// </summary>
        public void MsecPerAddBeginSample()
        {
            PerfStatsCollector?.MsecPerAddBeginSample();
            CustomStatsCollector?.MsecPerAddBeginSample();
            OpenTelemetryStatsCollector?.MsecPerAddBeginSample();
        }

        /// <summary>
        /// Ends the sample started by MsecPerAddBeginSample for each collector that received that
        /// Begin call.
        /// </summary>
        public void MsecPerAddEndSample()
        {
            PerfStatsCollector?.MsecPerAddEndSample();
            CustomStatsCollector?.MsecPerAddEndSample();
            OpenTelemetryStatsCollector?.MsecPerAddEndSample();
        }

        /// <summary>
        /// Bridge samples follow the same begin/end forwarding as the other Msec pairs.
        /// </summary>
        public void MsecPerBridgeOpBeginSample()
        {
            PerfStatsCollector?.MsecPerBridgeOpBeginSample();
            CustomStatsCollector?.MsecPerBridgeOpBeginSample();
            OpenTelemetryStatsCollector?.MsecPerBridgeOpBeginSample();
        }

        /// <summary>
        /// An omitted count becomes 1 at the call site. Each collector gets that number, so a batch
        /// of 4 bridge operations should pass 4.
        /// </summary>
        public void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1)
        {
            PerfStatsCollector?.MsecPerBridgeOpEndSample(bridgeOperationsCount);
            CustomStatsCollector?.MsecPerBridgeOpEndSample(bridgeOperationsCount);
            OpenTelemetryStatsCollector?.MsecPerBridgeOpEndSample(bridgeOperationsCount);
        }

        /// <summary>
        /// Delete-latency Begin; pairs with MsecPerDelEndSample.
        /// </summary>
        public void MsecPerDelBeginSample()
        {
            PerfStatsCollector?.MsecPerDelBeginSample();
            CustomStatsCollector?.MsecPerDelBeginSample();
            OpenTelemetryStatsCollector?.MsecPerDelBeginSample();
        }

        public void MsecPerDelEndSample()
        {
            PerfStatsCollector?.MsecPerDelEndSample();
            CustomStatsCollector?.MsecPerDelEndSample();
            OpenTelemetryStatsCollector?.MsecPerDelEndSample();
        }

        /// <summary>
        /// Begin call shared by both MsecPerDSUpdEndSample overloads below.
        /// </summary>
        public void MsecPerDSUpdBeginSample()
        {
            PerfStatsCollector?.MsecPerDSUpdBeginSample();
            CustomStatsCollector?.MsecPerDSUpdBeginSample();
            OpenTelemetryStatsCollector?.MsecPerDSUpdBeginSample();
        }

        public void MsecPerDSUpdEndSample()
        {
            PerfStatsCollector?.MsecPerDSUpdEndSample();
            CustomStatsCollector?.MsecPerDSUpdEndSample();
            OpenTelemetryStatsCollector?.MsecPerDSUpdEndSample();
        }

        /// <summary>
        /// The bulk overload passes bulkCount so each collector can spread one sample over several
        /// operations; the parameterless overload passes no count.
        /// </summary>
        public void MsecPerDSUpdEndSample(long bulkCount)
        {
            PerfStatsCollector?.MsecPerDSUpdEndSample(bulkCount);
            CustomStatsCollector?.MsecPerDSUpdEndSample(bulkCount);
            OpenTelemetryStatsCollector?.MsecPerDSUpdEndSample(bulkCount);
        }

        /// <summary>
        /// Begin call shared by both MsecPerDSWriteEndSample overloads.
        /// </summary>
        public void MsecPerDSWriteBeginSample()
        {
            PerfStatsCollector?.MsecPerDSWriteBeginSample();
            CustomStatsCollector?.MsecPerDSWriteBeginSample();
            OpenTelemetryStatsCollector?.MsecPerDSWriteBeginSample();
        }

        public void MsecPerDSWriteEndSample()
        {
            PerfStatsCollector?.MsecPerDSWriteEndSample();
            CustomStatsCollector?.MsecPerDSWriteEndSample();
            OpenTelemetryStatsCollector?.MsecPerDSWriteEndSample();
        }

        /// <summary>
        /// Bulk overload; bulkCount goes unchanged to every collector.
        /// </summary>
        public void MsecPerDSWriteEndSample(long bulkCount)
        {
            PerfStatsCollector?.MsecPerDSWriteEndSample(bulkCount);
            CustomStatsCollector?.MsecPerDSWriteEndSample(bulkCount);
            OpenTelemetryStatsCollector?.MsecPerDSWriteEndSample(bulkCount);
        }

        /// <summary>
        /// Get-latency Begin; pairs with MsecPerGetEndSample.
        /// </summary>
        public void MsecPerGetBeginSample()
        {
            PerfStatsCollector?.MsecPerGetBeginSample();
            CustomStatsCollector?.MsecPerGetBeginSample();
            OpenTelemetryStatsCollector?.MsecPerGetBeginSample();
        }

        public void MsecPerGetEndSample()
        {
            PerfStatsCollector?.MsecPerGetEndSample();
            CustomStatsCollector?.MsecPerGetEndSample();
            OpenTelemetryStatsCollector?.MsecPerGetEndSample();
        }

        /// <summary>
        /// Query-time Begin; pairs with MsecPerQueryExecutionTimeEndSample.
        /// </summary>
        public void MsecPerQueryExecutionTimeBeginSample()
        {
            PerfStatsCollector?.MsecPerQueryExecutionTimeBeginSample();
            CustomStatsCollector?.MsecPerQueryExecutionTimeBeginSample();
            OpenTelemetryStatsCollector?.MsecPerQueryExecutionTimeBeginSample();
        }

        public void MsecPerQueryExecutionTimeEndSample()
        {
            PerfStatsCollector?.MsecPerQueryExecutionTimeEndSample();
            CustomStatsCollector?.MsecPerQueryExecutionTimeEndSample();
            OpenTelemetryStatsCollector?.MsecPerQueryExecutionTimeEndSample();
        }

        /// <summary>
        /// Read-through Begin; pairs with MsecPerReadThruAvgEndSample.
        /// </summary>
        public void MsecPerReadThruAvgBeginSample()
        {
            PerfStatsCollector?.MsecPerReadThruAvgBeginSample();
            CustomStatsCollector?.MsecPerReadThruAvgBeginSample();
            OpenTelemetryStatsCollector?.MsecPerReadThruAvgBeginSample();
        }

        public void MsecPerReadThruAvgEndSample()
        {
            PerfStatsCollector?.MsecPerReadThruAvgEndSample();
            CustomStatsCollector?.MsecPerReadThruAvgEndSample();
            OpenTelemetryStatsCollector?.MsecPerReadThruAvgEndSample();
        }

        /// <summary>
        /// Update-latency Begin; pairs with MsecPerUpdEndSample.
        /// </summary>
        public void MsecPerUpdBeginSample()
        {
            PerfStatsCollector?.MsecPerUpdBeginSample();
            CustomStatsCollector?.MsecPerUpdBeginSample();
            OpenTelemetryStatsCollector?.MsecPerUpdBeginSample();
        }

        public void MsecPerUpdEndSample()
        {
            PerfStatsCollector?.MsecPerUpdEndSample();
            CustomStatsCollector?.MsecPerUpdEndSample();
            OpenTelemetryStatsCollector?.MsecPerUpdEndSample();
        }

        /// <summary>
        /// The End call of the write-behind pair appears before its Begin call,
        /// MsecPerWriteBehindvgBeginSample, in this file; the call order at runtime is still Begin,
        /// then End.
        /// </summary>
        public void MsecPerWriteBehindAvgEndSample()
        {
            PerfStatsCollector?.MsecPerWriteBehindAvgEndSample();
            CustomStatsCollector?.MsecPerWriteBehindAvgEndSample();
            OpenTelemetryStatsCollector?.MsecPerWriteBehindAvgEndSample();
        }

        /// <summary>
        /// Begin call for MsecPerWriteBehindAvgEndSample, forwarded under exactly this name to each
        /// collector's method.
        /// </summary>
        public void MsecPerWriteBehindvgBeginSample()
        {
            PerfStatsCollector?.MsecPerWriteBehindvgBeginSample();
            CustomStatsCollector?.MsecPerWriteBehindvgBeginSample();
            OpenTelemetryStatsCollector?.MsecPerWriteBehindvgBeginSample();
        }

        /// <summary>
        /// Write-through Begin; pairs with MsecPerWriteThruAvgEndSample.
        /// </summary>
        public void MsecPerWriteThruAvgBeginSample()
        {
            PerfStatsCollector?.MsecPerWriteThruAvgBeginSample();
            CustomStatsCollector?.MsecPerWriteThruAvgBeginSample();
            OpenTelemetryStatsCollector?.MsecPerWriteThruAvgBeginSample();
        }

        public void MsecPerWriteThruAvgEndSample()
        {
            PerfStatsCollector?.MsecPerWriteThruAvgEndSample();
            CustomStatsCollector?.MsecPerWriteThruAvgEndSample();
            OpenTelemetryStatsCollector?.MsecPerWriteThruAvgEndSample();
        }

        /// <summary>
        /// counterType and counterOperation are not checked here, so a type a collector does not
        /// recognise is handled by that collector. An omitted count reaches every collector as 1.
        /// </summary>
        public void PubSubCounterSetter(string counterType, PerformanceOperator counterOperation, long count = 1)
        {
            PerfStatsCollector?.PubSubCounterSetter(counterType, counterOperation, count);
            CustomStatsCollector?.PubSubCounterSetter(counterType, counterOperation, count);
            OpenTelemetryStatsCollector?.PubSubCounterSetter(counterType, counterOperation, count);
        }

        /// <summary>
        /// Passes the explicit value that IncrementReducedPerSecRate leaves out.
        /// </summary>
        public void ReducedPerSec(long value)
        {
            PerfStatsCollector?.ReducedPerSec(value);
            CustomStatsCollector?.ReducedPerSec(value);
            OpenTelemetryStatsCollector?.ReducedPerSec(value);
        }

        /// <summary>
        /// Resets the bridge counters only in collectors registered at the time of the call.
        /// </summary>
        public void ResetBridgeCounters()
        {
            PerfStatsCollector?.ResetBridgeCounters();
            CustomStatsCollector?.ResetBridgeCounters();
            OpenTelemetryStatsCollector?.ResetBridgeCounters();
        }

        /// <summary>
        /// The reset reaches every registered collector in perf, custom, OpenTelemetry order.
        /// </summary>
        public void ResetStateTransferPerfmonCounter()
        {
            PerfStatsCollector?.ResetStateTransferPerfmonCounter();
            CustomStatsCollector?.ResetStateTransferPerfmonCounter();
            OpenTelemetryStatsCollector?.ResetStateTransferPerfmonCounter();
        }

        /// <summary>
        /// Forwards an explicit running-task count, unlike the Increment and Decrement forms.
        /// </summary>
        public void RunningTasksCount(long value)
        {
            PerfStatsCollector?.RunningTasksCount(value);
            CustomStatsCollector?.RunningTasksCount(value);
            OpenTelemetryStatsCollector?.RunningTasksCount(value);
        }

        /// <summary>
        /// The same counters instance goes to all three collectors, and nothing here copies it, so
        /// any collector that keeps the reference shares it with the others.
        /// </summary>
        public void SetAllDataTypeCounters(DataTypeCounters counters)
        {
            PerfStatsCollector?.SetAllDataTypeCounters(counters);
            CustomStatsCollector?.SetAllDataTypeCounters(counters);
            OpenTelemetryStatsCollector?.SetAllDataTypeCounters(counters);
        }

        /// <summary>
        /// SetBridgeQueueCount and SetBridgeQueueSize are separate calls with separate values;
        /// updating both takes two calls.
        /// </summary>
        public void SetBridgeQueueCount(long count)
        {
            PerfStatsCollector?.SetBridgeQueueCount(count);
            CustomStatsCollector?.SetBridgeQueueCount(count);
            OpenTelemetryStatsCollector?.SetBridgeQueueCount(count);
        }

        public void SetBridgeQueueSize(long size)
        {
            PerfStatsCollector?.SetBridgeQueueSize(size);
            CustomStatsCollector?.SetBridgeQueueSize(size);
            OpenTelemetryStatsCollector?.SetBridgeQueueSize(size);
        }

        /// <summary>
        /// Forwards the value to each collector, in contrast to the IncrementCacheSize forms above.
        /// </summary>
        public void SetCacheSize(long value)
        {
            PerfStatsCollector?.SetCacheSize(value);
            CustomStatsCollector?.SetCacheSize(value);
            OpenTelemetryStatsCollector?.SetCacheSize(value);
        }

        /// <summary>
        /// The entry type is passed along with the counters, so each collector updates only the
        /// counters for that type.
        /// </summary>
        public void SetDataTypeCounters(DataTypeCounters counters, Common.Caching.EntryType Type)
        {
            PerfStatsCollector?.SetDataTypeCounters(counters, Type);
            CustomStatsCollector?.SetDataTypeCounters(counters, Type);
            OpenTelemetryStatsCollector?.SetDataTypeCounters(counters, Type);
        }

        public void SetEvictionIndexSize(long value)
        {
            PerfStatsCollector?.SetEvictionIndexSize(value);
            CustomStatsCollector?.SetEvictionIndexSize(value);
            OpenTelemetryStatsCollector?.SetEvictionIndexSize(value);
        }

        public void SetExpirationIndexSize(long value)
        {
            PerfStatsCollector?.SetExpirationIndexSize(value);
            CustomStatsCollector?.SetExpirationIndexSize(value);
            OpenTelemetryStatsCollector?.SetExpirationIndexSize(value);
        }

        /// <summary>
        /// The pool members take explicit amounts only; no single-step forms exist for them.
        /// </summary>
        public void IncrementPoolRentsPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementPoolRentsPerSecBy(value);
            CustomStatsCollector?.IncrementPoolRentsPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementPoolRentsPerSecBy(value);
        }

        public void IncrementPoolReleasesPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementPoolReleasesPerSecBy(value);
            CustomStatsCollector?.IncrementPoolReleasesPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementPoolReleasesPerSecBy(value);
        }

        public void IncrementPoolMissesPerSecBy(long value)
        {
            PerfStatsCollector?.IncrementPoolMissesPerSecBy(value);
            CustomStatsCollector?.IncrementPoolMissesPerSecBy(value);
            OpenTelemetryStatsCollector?.IncrementPoolMissesPerSecBy(value);
        }

        /// <summary>
        /// Forwards the pooled-object value to each collector, alongside the three pool rate
        /// counters above.
        /// </summary>
        public void SetPooledObjects(long value)
        {
            PerfStatsCollector?.SetPooledObjects(value);
            CustomStatsCollector?.SetPooledObjects(value);
            OpenTelemetryStatsCollector?.SetPooledObjects(value);
        }

        public void SetGroupIndexSize(long value)
        {
            PerfStatsCollector?.SetGroupIndexSize(value);
            CustomStatsCollector?.SetGroupIndexSize(value);
            OpenTelemetryStatsCollector?.SetGroupIndexSize(value);
        }

        /// <summary>
        /// The value comes before counterType here, which is the reverse of PubSubCounterSetter,
        /// and the same order is used when passing them to each collector.
        /// </summary>
        public void SetPubSubCounter(long value, string counterType)
        {
            PerfStatsCollector?.SetPubSubCounter(value, counterType);
            CustomStatsCollector?.SetPubSubCounter(value, counterType);
            OpenTelemetryStatsCollector?.SetPubSubCounter(value, counterType);
        }

        public void SetQueryIndexSize(long value)
        {
            PerfStatsCollector?.SetQueryIndexSize(value);
            CustomStatsCollector?.SetQueryIndexSize(value);
            OpenTelemetryStatsCollector?.SetQueryIndexSize(value);
        }

        public void SetQueryPerSec(long value)
        {
            PerfStatsCollector?.SetQueryPerSec(value);
            CustomStatsCollector?.SetQueryPerSec(value);
            OpenTelemetryStatsCollector?.SetQueryPerSec(value);
        }

        /// <summary>
        /// The write-behind batch, retry and queue setters each forward a single long value with no
        /// range check.
        /// </summary>
        public void SetWBCurrentBatchOpsCounter(long value)
        {
            PerfStatsCollector?.SetWBCurrentBatchOpsCounter(value);
            CustomStatsCollector?.SetWBCurrentBatchOpsCounter(value);
            OpenTelemetryStatsCollector?.SetWBCurrentBatchOpsCounter(value);
        }

        public void SetWBFailureRetryCounter(long value)
        {
            PerfStatsCollector?.SetWBFailureRetryCounter(value);
            CustomStatsCollector?.SetWBFailureRetryCounter(value);
            OpenTelemetryStatsCollector?.SetWBFailureRetryCounter(value);
        }

        public void SetWBQueueCounter(long value)
        {
            PerfStatsCollector?.SetWBQueueCounter(value);
            CustomStatsCollector?.SetWBQueueCounter(value);
            OpenTelemetryStatsCollector?.SetWBQueueCounter(value);
        }

        /// <summary>
        /// Forwards an explicit waiting-task count, unlike IncrementWaitingTasks and
        /// DecrementWaitingTasks.
        /// </summary>
        public void WaitingTasksCount(long value)
        {
            PerfStatsCollector?.WaitingTasksCount(value);
            CustomStatsCollector?.WaitingTasksCount(value);
            OpenTelemetryStatsCollector?.WaitingTasksCount(value);
        }

        /// <summary>
        /// Event counters have no By form here, so each call counts as one step for every
        /// collector.
        /// </summary>
        public void IncrementEventsPublishedPerSec()
        {
            PerfStatsCollector?.IncrementEventsPublishedPerSec();
            CustomStatsCollector?.IncrementEventsPublishedPerSec();
            OpenTelemetryStatsCollector?.IncrementEventsPublishedPerSec();
        }

        /// <summary>
        /// Forwarded to each collector in the same perf, custom, OpenTelemetry order as the other
        /// members.
        /// </summary>
        public void IncrementEventsOverwrittenPerSec()
        {
            PerfStatsCollector?.IncrementEventsOverwrittenPerSec();
            CustomStatsCollector?.IncrementEventsOverwrittenPerSec();
            OpenTelemetryStatsCollector?.IncrementEventsOverwrittenPerSec();

        }
        #endregion Counter Methods
    }
}
