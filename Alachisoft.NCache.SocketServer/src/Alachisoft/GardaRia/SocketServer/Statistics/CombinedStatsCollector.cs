/*
 * Fans each statistics update out to up to two collectors, one kept as the custom collector and
 * one as the perf collector, so callers update both through a single object.
 * RegisterStatsCollector places each collector by its runtime type, and until a slot is filled
 * every call aimed at it is skipped by a null check. Setters and counter methods forward to both
 * collectors, perf first and custom second. Getters and GetCounterValue read only the custom
 * collector and yield null or zero when it is absent.
 */
using System;
using Alachisoft.GardaRia.Common.Monitoring;

namespace Alachisoft.GardaRia.SocketServer.Statistics
{
    /// <summary>
    /// Every member below hides its base member with new, so a call made through a
    /// StatisticsCounter-typed reference reaches the base member, not the forwarding code here.
    /// </summary>
    public class CombinedStatsCollector : StatisticsCounter, IDisposable
    {
        /// <summary>
        /// Null until a perf collector is registered; a later registration of the same type
        /// replaces it.
        /// </summary>
        private StatisticsCounter _perfStatsCollector = null;
        /// <summary>
        /// Null until a custom collector is registered; a later registration of the same type
        /// replaces it.
        /// </summary>
        private StatisticsCounter _customStatsCollector = null;

        /// <summary>
        /// Null input and collectors of neither type are ignored without error. The custom check
        /// runs first, so an object matching both types is stored only as the custom collector.
        /// </summary>
        public void RegisterStatsCollector(StatisticsCounter statsCollector)
        {
            if (statsCollector != null)
            {
                if (statsCollector is CustomStatsCollector)
                {
                    _customStatsCollector = statsCollector;
                }
                else
                {
                    if (statsCollector is PerfStatsCollector)
                    {
                        _perfStatsCollector = statsCollector;
                    }
                }
            }
        }

        private StatisticsCounter PerfStatsCollector => _perfStatsCollector;

        private StatisticsCounter CustomStatsCollector => _customStatsCollector;

        #region [ Counter Properties ]

        /// <summary>
        /// The getter reads the custom collector alone. With only a perf collector registered it
        /// returns null, even right after a value was set.
        /// </summary>
        public new string InstanceName
        {
            get
            {
                return CustomStatsCollector?.InstanceName;
            }
            set
            {
                if (PerfStatsCollector != null) PerfStatsCollector.InstanceName = value;
                if (CustomStatsCollector != null) CustomStatsCollector.InstanceName = value;
            }
        }
        /// <summary>
        /// Follows the same split as InstanceName: writes go to both collectors, reads come from
        /// the custom one.
        /// </summary>
        public new Category Category
        {
            get
            {
                return CustomStatsCollector?.Category;
            }
            set
            {
                if (PerfStatsCollector != null) PerfStatsCollector.Category = value;
                if (CustomStatsCollector != null) CustomStatsCollector.Category = value;
            }
        }
        /// <summary>
        /// Returns 0 when no custom collector is registered, even if the perf collector holds a
        /// nonzero count.
        /// </summary>
        public new long ConncetedClients
        {
            get
            {
                if (CustomStatsCollector != null) return CustomStatsCollector.ConncetedClients;
                return 0;
            }
            set
            {
                if (PerfStatsCollector != null) PerfStatsCollector.ConncetedClients = value;
                if (CustomStatsCollector != null) CustomStatsCollector.ConncetedClients = value;
            }
        }

        /// <summary>
        /// Only a setter is declared here; the value is pushed to both collectors.
        /// </summary>
        public new long RequestLogCount
        {
            set
            {
                if (PerfStatsCollector != null) PerfStatsCollector.RequestLogCount = value;
                if (CustomStatsCollector != null) CustomStatsCollector.RequestLogCount = value;
            }
        }

        public new long RequestLogSize
        {
            set
            {
                if (PerfStatsCollector != null) PerfStatsCollector.RequestLogSize = value;
                if (CustomStatsCollector != null) CustomStatsCollector.RequestLogSize = value;
            }
        }

        /// <summary>
        /// Only the custom collector takes a publisher; the perf collector is never given one, and
        /// the getter returns null without a custom collector.
        /// </summary>
        public new MetricsPublisher StatsPublisher
        {
            get
            {
                return CustomStatsCollector?.StatsPublisher;
            }
            set
            {
                if (CustomStatsCollector != null) CustomStatsCollector.StatsPublisher = value;
            }
        }

        #endregion

        #region [ Counter Methods ]

        public new void DecrementEventQueueCountStats()
        {
            PerfStatsCollector?.DecrementEventQueueCountStats();
            CustomStatsCollector?.DecrementEventQueueCountStats();
        }

        public new void DecrementRequestLogCount()
        {
            PerfStatsCollector?.DecrementRequestLogCount();
            CustomStatsCollector?.DecrementRequestLogCount();
        }

        /// <summary>
        /// Passes the same amount to both collectors, so each lowers its own count by that value.
        /// </summary>
        public new void DecrementRequestLogCount(long value)
        {
            PerfStatsCollector?.DecrementRequestLogCount(value);
            CustomStatsCollector?.DecrementRequestLogCount(value);
        }

        public new void DecrementResponsesQueueCountStats()
        {
            PerfStatsCollector?.DecrementResponsesQueueCountStats();
            CustomStatsCollector?.DecrementResponsesQueueCountStats();
        }

        public new void DecrementResponsesQueueSizeStats(long size)
        {
            PerfStatsCollector?.DecrementResponsesQueueSizeStats(size);
            CustomStatsCollector?.DecrementResponsesQueueSizeStats(size);
        }

        /// <summary>
        /// Answers from the custom collector alone, so a counter kept only by the perf collector
        /// reads as 0.
        /// </summary>
        public new double GetCounterValue(string counterName)
        {
            if (CustomStatsCollector != null) return CustomStatsCollector.GetCounterValue(counterName);
            return 0;
        }
        
        /// <summary>
        /// The byte count goes unchanged to both collectors; neither one scales or splits it.
        /// </summary>
        public new void IncrementBytesReceivedPerSecStats(long bytesReceived)
        {
            PerfStatsCollector?.IncrementBytesReceivedPerSecStats(bytesReceived);
            CustomStatsCollector?.IncrementBytesReceivedPerSecStats(bytesReceived);
        }

        public new void IncrementBytesSentPerSecStats(long bytesSent)
        {
            PerfStatsCollector?.IncrementBytesSentPerSecStats(bytesSent);
            CustomStatsCollector?.IncrementBytesSentPerSecStats(bytesSent);
        }

        public new void IncrementEventQueueCountStats()
        {
            PerfStatsCollector?.IncrementEventQueueCountStats();
            CustomStatsCollector?.IncrementEventQueueCountStats();
        }

        /// <summary>
        /// The same millisecond value feeds both averages, perf first, so each collector keeps its
        /// own running average.
        /// </summary>
        public new void IncrementMsecPerAddBulkAvg(long value)
        {
            PerfStatsCollector?.IncrementMsecPerAddBulkAvg(value);
            CustomStatsCollector?.IncrementMsecPerAddBulkAvg(value);
        }

        public new void IncrementMsecPerDelBulkAvg(long value)
        {
            PerfStatsCollector?.IncrementMsecPerDelBulkAvg(value);
            CustomStatsCollector?.IncrementMsecPerDelBulkAvg(value);
        }

        public new void IncrementMsecPerGetBulkAvg(long value)
        {
            PerfStatsCollector?.IncrementMsecPerGetBulkAvg(value);
            CustomStatsCollector?.IncrementMsecPerGetBulkAvg(value);
        }

        public new void IncrementMsecPerUpdBulkAvg(long value)
        {
            PerfStatsCollector?.IncrementMsecPerUpdBulkAvg(value);
            CustomStatsCollector?.IncrementMsecPerUpdBulkAvg(value);
        }
        
        public new void IncrementRequestLogCount(long requests)
        {
            PerfStatsCollector?.IncrementRequestLogCount(requests);
            CustomStatsCollector?.IncrementRequestLogCount(requests);
        }

        public new void IncrementRequestLogPerSec()
        {
            PerfStatsCollector?.IncrementRequestLogPerSec();
            CustomStatsCollector?.IncrementRequestLogPerSec();
        }

        public new void IncrementRequestsPerSecStats(long requests)
        {
            PerfStatsCollector?.IncrementRequestsPerSecStats(requests);
            CustomStatsCollector?.IncrementRequestsPerSecStats(requests);
        }

        public new void IncrementResponsesPerSecStats(long responses)
        {
            PerfStatsCollector?.IncrementResponsesPerSecStats(responses);
            CustomStatsCollector?.IncrementResponsesPerSecStats(responses);
        }

        public new void IncrementResponsesQueueCountStats()
        {
            PerfStatsCollector?.IncrementResponsesQueueCountStats();
            CustomStatsCollector?.IncrementResponsesQueueCountStats();
        }

        public new void IncrementResponsesQueueSizeStats(long size)
        {
            PerfStatsCollector?.IncrementResponsesQueueSizeStats(size);
            CustomStatsCollector?.IncrementResponsesQueueSizeStats(size);
        }

        /// <summary>
        /// Perf counters are initialized before custom ones. If the perf call throws, the custom
        /// collector is not initialized.
        /// </summary>
        public new void InitializePerfCounters()
        {
            PerfStatsCollector?.InitializePerfCounters();
            CustomStatsCollector?.InitializePerfCounters();
        }

        /// <summary>
        /// Both collectors take the begin sample, perf then custom. The end call below reaches them
        /// in the same order.
        /// </summary>
        public new void MsecPerCacheOperationBeginSample()
        {
            PerfStatsCollector?.MsecPerCacheOperationBeginSample();
            CustomStatsCollector?.MsecPerCacheOperationBeginSample();
        }

        public new void MsecPerCacheOperationEndSample()
        {
            PerfStatsCollector?.MsecPerCacheOperationEndSample();
            CustomStatsCollector?.MsecPerCacheOperationEndSample();
        }

        /// <summary>
        /// Only the custom collector is registered as monitorable; the perf collector is left out.
        /// </summary>
        public new void RegisterAsMonitorableEntity()
        {
            CustomStatsCollector?.RegisterAsMonitorableEntity();
        }

        /// <summary>
        /// Sets an absolute value in both collectors rather than adjusting the current one.
        /// </summary>
        public new void SetEventQueueCountStats(long count)
        {
            PerfStatsCollector?.SetEventQueueCountStats(count);
            CustomStatsCollector?.SetEventQueueCountStats(count);
        }

        public new void SettNotificationQueueSizeStats(long count)
        {
            PerfStatsCollector?.SettNotificationQueueSizeStats(count);
            CustomStatsCollector?.SettNotificationQueueSizeStats(count);
        }

        /// <summary>
        /// Disposes perf before custom. The fields are not cleared, so calls made after Dispose
        /// still reach the disposed collectors.
        /// </summary>
        public new void Dispose()
        {
            PerfStatsCollector?.Dispose();
            CustomStatsCollector?.Dispose();
        }

        #endregion
    }
}
