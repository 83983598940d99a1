/*
 * Declares what a client-side statistics sink must offer: four settable properties that name it,
 * place it in a category, switch it on and hold its publisher, then methods that take raw counts,
 * sizes and timings. Each implementation decides how a value becomes a published counter; nothing
 * here fixes that arithmetic or an order of calls.
 */
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Management.Statistics
{
    /// <summary>The counters a cache client reports to, whichever way they are published.</summary>
    public interface StatisticsCounter
    {
        string InstanceName { get; set; }
        Category Category { get; set; }
        bool IsEnabled { get; set; }
        MetricsPublisher StatsPublisher { get; set; }

        /// <summary>
        /// Takes the name, the port and whether the client runs in-process, and returns a string
        /// whose format is up to the implementation.
        /// </summary>
        string GetInstanceName(string instanceName, int port, bool inProc);
        void InitializePerfCounters(bool inproc);
        void IncrementTotalClientRequestsPerSecStats(long requests);
        void IncrementTotalClientResponsesPerSecStats(long responses);
        void IncrementAvgEventProcessingSample(long value);
        void IncrementEventsProcessedPerSec();
        void IncrementAvgCompressedItemSize(long value);
        /// <summary>
        /// Takes a total size together with the number of items it covers, not one item's size.
        /// </summary>
        void IncrementAvgItemSize(long itemSize, long itemCount);
        void MsecPerGetBeginSample();
        /// <summary>
        /// The per-operation timing increments take a value and a separate base value, unlike the
        /// bulk variants below, which take one value.
        /// </summary>
        void IncrementMsecPerGetSample(long value, long baseValue);
        void MsecPerGetEndSample();
        void MsecPerAddBeginSample();
        void IncrementMsecPerAddSample(long value, long baseValue);
        void MsecPerAddEndSample();
        void MsecPerUpdBeginSample();
        void IncrementMsecPerUpdSample(long value, long baseValue);
        void MsecPerUpdEndSample();
        void MsecPerDelBeginSample();
        void IncrementMsecPerDelSample(long value, long baseValue);
        void MsecPerDelEndSample();
        void IncrementMsecPerAddBulkSample(long value);
        void IncrementMsecPerGetBulkSample(long value);
        void IncrementMsecPerUpdBulkSample(long value);
        void IncrementMsecPerDelBulkSample(long value);
        void SetPollRequestsCount(long value);
        void IncrementPollRequestCount();
        void SetPollLastUpdates(long value);
        void SetPollLastRemoves(long value);
        /// <summary>
        /// Takes a value and the count of messages it covers.
        /// </summary>
        void IncrementMsecPerMessagePublish(long value, long messageCount);
        void IncrementMessageCounter(string counterName, long value);
        void StartPublishingCounters(string bindIp);
        void RegisterOnMetricsPublisher();
    }
}
