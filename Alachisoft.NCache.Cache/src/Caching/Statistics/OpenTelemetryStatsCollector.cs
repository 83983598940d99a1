/*
 * Collects cache statistics as OpenTelemetry metrics and exports them over OTLP, either for the
 * cache host (the config constructor) or for a client cache (the endpoint-mapping constructor).
 * Operation counts go through RateCounter, which feeds a cumulative Counter and a one-second
 * window. Latencies are timed per thread between Begin and End calls and go to a histogram plus a
 * rolling one-second average. Sizes and queue lengths live in long fields that observable gauges
 * read whenever the SDK reader collects. Every gauge callback checks the published-counter set
 * that ApplyPublishFilter builds, so InitializeCounters must run before InitializePerfCounters.
 */
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Caching;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Threading;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>
    /// OpenTelemetry stats collector that extends OpenTelemetryStatsCollectorBase
    /// and implements the OTLP-specific counter initialization and population.
    /// </summary>
    internal partial class OpenTelemetryStatsCollector : OpenTelemetryStatsCollectorBase, IDisposable, StatisticCounter
    {
        /// <summary>
        /// Each rate field wraps a cumulative OTLP counter and a per-second window.
        /// ApplyPublishFilter sets a field to null when its counter name is not published, which
        /// turns the matching Increment methods into no-ops through their null-conditional calls.
        /// </summary>
        private RateCounter _addPerSec;
        private RateCounter _getPerSec;
        private RateCounter _hitPerSec;
        private RateCounter _missPerSec;
        private RateCounter _updPerSec;
        private RateCounter _delPerSec;
        private RateCounter _evictPerSec;
        private RateCounter _expiryPerSec;
        private RateCounter _poolRentsPerSec;
        private RateCounter _poolReleasesPerSec;
        private RateCounter _poolMissesPerSec;
        private RateCounter _readThruPerSec;
        private RateCounter _writeThruPerSec;
        private RateCounter _stateTxfrPerSec;
        private RateCounter _dataBalPerSec;
        private RateCounter _writeBehindPerSec;
        private RateCounter _dsFailedOpsPerSec;
        private RateCounter _dsUpdatePerSec;
        private RateCounter _queryPerSec;
        private RateCounter _mappedPerSec;
        private RateCounter _combinedPerSec;
        private RateCounter _reducedPerSec;
        private RateCounter _messagePublishedPerSec;
        private RateCounter _messageDeliverPerSec;
        private RateCounter _messageExpiredPerSec;
        private RateCounter _eventsPublishedPerSec;
        private RateCounter _eventsOverwrittenPerSec;
        /// <summary>
        /// Plain cumulative counters with no one-second window; only running totals are exported
        /// for these two bridge figures.
        /// </summary>
        private Counter<long> _bridgeOpsReceived;
        private Counter<long> _bridgeOpsSent;
        private RateCounter _bridgeOpsReceivedPerSec;
        private RateCounter _bridgeOpsSentPerSec;

        /// <summary>
        /// These histograms record microseconds despite the msec prefix in their field names. The
        /// "ncache.*latency" view gives each of them the explicit bucket boundaries defined below.
        /// </summary>
        private Histogram<double> _msecPerGetHistogram;
        private Histogram<double> _msecPerAddHistogram;
        private Histogram<double> _msecPerUpdHistogram;
        private Histogram<double> _msecPerDelHistogram;
        private Histogram<double> _msecPerDSWriteHistogram;
        private Histogram<double> _msecPerDSUpdHistogram;
        private Histogram<double> _msecPerQueryHistogram;
        private Histogram<double> _msecPerWriteThruHistogram;
        private Histogram<double> _msecPerWriteBehindHistogram;
        private Histogram<double> _msecPerReadThruHistogram;

        /// <summary>
        /// Rolling one-second averages behind the average_us gauges. They are readonly and never
        /// nulled, so filtering acts through the paired histogram instead: RecordLatency skips the
        /// average whenever its histogram field is null.
        /// </summary>
        private readonly AverageLatencyWindow _avgPerGet = new();
        private readonly AverageLatencyWindow _avgPerAdd = new();
        private readonly AverageLatencyWindow _avgPerUpd = new();
        private readonly AverageLatencyWindow _avgPerDel = new();
        private readonly AverageLatencyWindow _avgPerDSWrite = new();
        private readonly AverageLatencyWindow _avgPerDSUpd = new();
        private readonly AverageLatencyWindow _avgPerQuery = new();
        private readonly AverageLatencyWindow _avgPerWriteThru = new();
        private readonly AverageLatencyWindow _avgPerWriteBehind = new();
        private readonly AverageLatencyWindow _avgPerReadThru = new();
        /// <summary>
        /// Created in InitializeCounters rather than here so that ApplyPublishFilter can null them.
        /// The hits-ratio window keeps hits in its sum and the base in its count, and the
        /// query-size window keeps sizes in its sum and queries in its count.
        /// </summary>
        private AverageLatencyWindow _hitsRatio;
        private AverageLatencyWindow _avgQuerySize;

        /// <summary>
        /// Absolute values are written with Interlocked calls and read back with Interlocked.Read
        /// in gauge callbacks, which keeps 64-bit reads whole even in a 32-bit process.
        /// </summary>
        private long _cacheCount;
        private long _cacheSizeInBytes;
        private long _cacheLastAccessCount;
        private long _wbQueueCount;
        private long _mirrorQueueSize;
        private long _slidingIndexQueueSize;
        private long _wbFailureRetryCount;
        /// <summary>
        /// Although it sits among the gauge values, this is a rate counter, created next to the
        /// write-behind gauges in InitializeCounters.
        /// </summary>
        private RateCounter _wbEvictionCount;
        private long _wbCurrentBatchOps;
        private long _queryIndexSize;
        private long _evictionIndexSize;
        private long _expirationIndexSize;
        private long _pooledObjects;
        private long _waitingTasksCount;
        private long _runningTasksCount;
        private long _runningReadersCount;
        private long _bridgeQueueCount;
        private long _bridgeQueueSize;
        /// <summary>
        /// Keyed by the perfmon-style counter names. Gauges read a missing key as zero, so a value
        /// only appears once a setter has stored it.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _dataTypeCounterValues = new();
        private readonly ConcurrentDictionary<string, long> _pubSubCounterValues = new();
        /// <summary>
        /// Null means every counter is published. ApplyPublishFilter swaps in a whole new set
        /// rather than editing one in place, and volatile makes the new reference visible to gauge
        /// callbacks running on exporter threads.
        /// </summary>
        private volatile HashSet<string> _publishedCounters;

        /// <summary>
        /// Built either by BuildOpenTelemetrySdkPipeline or by InitializeClientCacheMetrics.
        /// _initialized guards only the client path, and _sdkInitLock serializes both builders.
        /// </summary>
        private MeterProvider _meterProvider;
        private TagList _metricTags;
        private bool _initialized;
        private readonly object _sdkInitLock = new object();

        /// <summary>
        /// Only these six entry types get count and size gauges. SetAllDataTypeCounters may store
        /// values for other types, but nothing exports them.
        /// </summary>
        static readonly EntryType[] DataTypeGaugeTypes =
        {
            EntryType.Dictionary,
            EntryType.List,
            EntryType.Queue,
            EntryType.Stack,
            EntryType.HashSet,
            EntryType.Application
        };

        /// <summary>
        /// Twenty ascending boundaries in microseconds give twenty-one buckets, from samples of at
        /// most 1 us up to samples above 5,000,000 us (5 s). From 10 us upward they step 1, 2.5, 5
        /// within each decade.
        /// </summary>
        static readonly double[] LatencyBucketBoundariesUs = new[]
        {
            1d, 5d, 10d, 25d, 50d,
            100d, 250d, 500d,
            1_000d, 2_500d, 5_000d, 10_000d, 25_000d, 50_000d,
            100_000d, 250_000d, 500_000d,
            1_000_000d, 2_500_000d, 5_000_000d,
        };

        /// <summary>
        /// Thread-static start stamps let concurrent operations on different threads time
        /// themselves independently. A Begin and its End must run on the same thread. Being static,
        /// the stamps are shared by every collector instance on that thread. A thread that never
        /// called Begin reads 0, which GetElapsedMicroseconds turns into a zero sample.
        /// </summary>
        [ThreadStatic] static long _getStartTimestamp;
        [ThreadStatic] static long _addStartTimestamp;
        [ThreadStatic] static long _updStartTimestamp;
        [ThreadStatic] static long _delStartTimestamp;
        [ThreadStatic] static long _dsWriteStartTimestamp;
        [ThreadStatic] static long _dsUpdStartTimestamp;
        [ThreadStatic] static long _queryStartTimestamp;
        [ThreadStatic] static long _writeThruStartTimestamp;
        [ThreadStatic] static long _writeBehindStartTimestamp;
        [ThreadStatic] static long _readThruStartTimestamp;

        #region Client Cache Metric
        /// <summary>
        /// Created only on the client-cache path and reused across calls, so later endpoints
        /// register on the same exporter instance.
        /// </summary>
        ClientMetricExporter _clientMetricExporter;

        #endregion

        /// <summary>
        /// Host-side constructor. Tags are always set, but when config is disabled no instruments
        /// are created. Every recording field then stays null and each update method does nothing;
        /// the readonly averages exist but receive nothing, because their histograms stay null.
        /// </summary>
        public OpenTelemetryStatsCollector(string instanceName, CacheRuntimeContext cacheRuntimeContext, OpenTelemetryConfig config) : base(instanceName, cacheRuntimeContext)
        {
            InitializeTags(instanceName);

            if (config.Enabled)
            {
                InitializeOtlpMetrics(config);
            }
        }

        /// <summary>
        /// Client-cache constructor. Metrics start only if the mapping yields a usable endpoint;
        /// otherwise only the tags are set.
        /// </summary>
        public OpenTelemetryStatsCollector(string instanceName, CacheRuntimeContext cacheRuntimeContext, Hashtable otelMapping) : base(instanceName, cacheRuntimeContext)
        {
            InitializeTags(instanceName);
            InitializeClientCacheMetrics(otelMapping);
        }

        void InitializeTags(string instanceName)
        {
            var machineName = Dns.GetHostName();
            // The node tag joins host name and process ID, for example "web01 - 4242", so several
            // cache processes on one machine report as separate series.
            var hostId = $"{machineName} - {Process.GetCurrentProcess().Id}";
            // TagList is a mutable struct held in this field, so it is reset and then filled in
            // place. Every Measurement built later takes its own copy of these two tags.
            this._metricTags = default;
            this._metricTags.Add("cache.instance", instanceName);
            this._metricTags.Add("node", hostId);
        }
        public void InitializeOtlpMetrics(OpenTelemetryConfig config)
        {
            try
            {
                // The pipeline is built before the instruments. If no OTLP configuration is found,
                // the builder returns without creating a provider, but the instruments below are
                // still created on _meter.
                BuildOpenTelemetrySdkPipeline(config);
                InitializeCounters();
                _populationSuccessful = true;
            }
            catch (Exception e)
            {

                // Any failure marks population as unsuccessful and is rethrown wrapped, so callers
                // see a single exception type with the real cause as its inner exception.
                _populationSuccessful = false;
                throw new InvalidOperationException($"Failed to initialize OpenTelemetry Metrics Engine", e);
            }
        }
        #region Counter Initialization



        /// <summary>
        /// Creates every instrument on _meter in one pass. Gauges that read fields see later
        /// changes to those fields. Gauges built from a window or RateCounter object keep the
        /// object they were given, even if the field is nulled afterwards.
        /// </summary>
        private void InitializeCounters()
        {
            // These two must exist before the CreateAverageGauge calls below capture them;
            // otherwise the gauges would hold nulls.
            _hitsRatio = new AverageLatencyWindow();
            _avgQuerySize = new AverageLatencyWindow();

            // Arguments for each rate counter: the cumulative counter name, the per-second gauge
            // name, the perfmon name used both for publish filtering and as the gauge description,
            // and the description of the total.
            _addPerSec = CreateRateCounter("ncache.add.count", "ncache.additions_per_sec", "Additions/sec", "Number of add operations");
            _getPerSec = CreateRateCounter("ncache.get.count", "ncache.fetches_per_sec", "Fetches/sec", "Number of fetch operations");
            _hitPerSec = CreateRateCounter("ncache.hits.count", "ncache.hits_per_sec", "Hits/sec", "Number of cache hits");
            _missPerSec = CreateRateCounter("ncache.miss.count", "ncache.misses_per_sec", "Misses/sec", "Number of cache misses");
            _updPerSec = CreateRateCounter("ncache.update.count", "ncache.updates_per_sec", "Updates/sec", "Number of update operations");
            _delPerSec = CreateRateCounter("ncache.delete.count", "ncache.deletes_per_sec", "Deletes/sec", "Number of delete operations");
            _evictPerSec = CreateRateCounter("ncache.evict.count", "ncache.evictions_per_sec", "Evictions/sec", "Number of evicted items");
            _expiryPerSec = CreateRateCounter("ncache.expiry.count", "ncache.expirations_per_sec", "Expirations/sec", "Number of expired items");
            _poolRentsPerSec = CreateRateCounter("ncache.pool.rent.count", "ncache.pool.rents_per_sec", "Pool Rents/sec", "Objects rented from the object pools");
            _poolReleasesPerSec = CreateRateCounter("ncache.pool.release.count", "ncache.pool.releases_per_sec", "Pool Releases/sec", "Objects returned to the object pools");
            _poolMissesPerSec = CreateRateCounter("ncache.pool.miss.count", "ncache.pool.misses_per_sec", "Pool Misses/sec", "Pool requests served by allocation instead of the object pools");
            _readThruPerSec = CreateRateCounter("ncache.readthru.count", "ncache.read_thru_per_sec", "Read-thru/sec", "Read-through operations");
            _writeThruPerSec = CreateRateCounter("ncache.writethru.count", "ncache.write_thru_per_sec", "Write-thru/sec", "Write-through operations");
            _stateTxfrPerSec = CreateRateCounter("ncache.statetxfr.count", "ncache.state_transfer_per_sec", "State Transfer/sec", "State transfer operations");
            _dataBalPerSec = CreateRateCounter("ncache.databal.count", "ncache.data_balance_per_sec", "Data balance/sec", "Data balancing operations");
            _writeBehindPerSec = CreateRateCounter("ncache.writebehind.count", "ncache.write_behind_per_sec", "Write-behind/sec", "Write-behind operations");
            _dsFailedOpsPerSec = CreateRateCounter("ncache.datasource.failed.count", "ncache.datasource.failed_operations_per_sec", "Datasource failed operations/sec", "Failed data source operations");
            _dsUpdatePerSec = CreateRateCounter("ncache.datasource.update.count", "ncache.datasource.updates_per_sec", "Datasource updates/sec", "Data source update operations");
            _queryPerSec = CreateRateCounter("ncache.query.count", "ncache.queries_per_sec", "Queries/sec", "Queries executed");
            _mappedPerSec = CreateRateCounter("ncache.mapreduce.mapped.count", "ncache.mapreduce.mapped_per_sec", "MapReduce Mapped/sec", "MapReduce mapped count");
            _combinedPerSec = CreateRateCounter("ncache.mapreduce.combined.count", "ncache.mapreduce.combined_per_sec", "MapReduce Combined/sec", "MapReduce combined count");
            _reducedPerSec = CreateRateCounter("ncache.mapreduce.reduced.count", "ncache.mapreduce.reduced_per_sec", "MapReduce Reduced/sec", "MapReduce reduced count");
            _messagePublishedPerSec = CreateRateCounter("ncache.pubsub.published.count", "ncache.pubsub.messages_published_per_sec", "Messages Published/sec", "Published messages");
            _messageDeliverPerSec = CreateRateCounter("ncache.pubsub.delivered.count", "ncache.pubsub.messages_delivered_per_sec", "Messages Delivered/sec", "Delivered messages");
            _messageExpiredPerSec = CreateRateCounter("ncache.pubsub.expired.count", "ncache.pubsub.messages_expired_per_sec", "Messages Expired/sec", "Expired messages");
            _eventsPublishedPerSec = CreateRateCounter("ncache.events.published.count", "ncache.events.published_per_sec", "Events Published/sec", "Published events");
            _eventsOverwrittenPerSec = CreateRateCounter("ncache.events.overwritten.count", "ncache.events.overwritten_per_sec", "Events Overwritten/sec", "Overwritten events");
            // The bridge totals are created directly on the meter, so they have no per-second
            // gauge of their own; the two rate counters after them provide that.
            _bridgeOpsReceived = _meter.CreateCounter<long>("ncache.bridge.operations.received.total", "ops", "Total bridge operations received");
            _bridgeOpsSent = _meter.CreateCounter<long>("ncache.bridge.operations.sent.total", "ops", "Total bridge operations sent");
            _bridgeOpsReceivedPerSec = CreateRateCounter("ncache.bridge.operations.received.count", "ncache.bridge.operations_received_per_sec", "Bridge Operations Received/sec", "Bridge operations received rate");
            _bridgeOpsSentPerSec = CreateRateCounter("ncache.bridge.operations.sent.count", "ncache.bridge.operations_sent_per_sec", "Bridge Operations Sent/sec", "Bridge operations sent rate");

            // Histograms have no publish check at collection time; they are switched off only by
            // ApplyPublishFilter nulling their fields.
            _msecPerGetHistogram = _meter.CreateHistogram<double>("ncache.fetch.latency", "us", "Average us/fetch: time taken to complete one fetch operation");
            _msecPerAddHistogram = _meter.CreateHistogram<double>("ncache.add.latency", "us", "Average us/add: time taken to complete one add operation");
            _msecPerUpdHistogram = _meter.CreateHistogram<double>("ncache.insert.latency", "us", "Average us/insert: time taken to complete one insert (update) operation");
            _msecPerDelHistogram = _meter.CreateHistogram<double>("ncache.remove.latency", "us", "Average us/remove: time taken to complete one remove operation");
            _msecPerDSWriteHistogram = _meter.CreateHistogram<double>("ncache.datasource.write.latency", "us", "Average us/datasource write: time taken to complete one datasource write operation");
            _msecPerDSUpdHistogram = _meter.CreateHistogram<double>("ncache.datasource.update.latency", "us", "Average us/datasource update: time taken to complete one datasource update operation");
            _msecPerQueryHistogram = _meter.CreateHistogram<double>("ncache.query.execution.latency", "us", "Average us/Query Execution: time taken to execute one query");
            _msecPerWriteThruHistogram = _meter.CreateHistogram<double>("ncache.write-thru.latency", "us", "Average us/Write-thru: time taken to complete one write-thru operation");
            _msecPerWriteBehindHistogram = _meter.CreateHistogram<double>("ncache.write-behind.latency", "us", "Average us/Write-behind: time taken to complete one write-behind operation");
            _msecPerReadThruHistogram = _meter.CreateHistogram<double>("ncache.read-thru.latency", "us", "Average us/Read-thru: time taken to complete one read-thru operation");

            // Each average gauge reports the mean of the last complete second from the window it
            // is given, filtered by the perfmon name in the third argument.
            CreateAverageGauge("ncache.average_us_per_fetch", _avgPerGet, "Average us/fetch");
            CreateAverageGauge("ncache.average_us_per_add", _avgPerAdd, "Average us/add");
            CreateAverageGauge("ncache.average_us_per_insert", _avgPerUpd, "Average us/insert");
            CreateAverageGauge("ncache.average_us_per_remove", _avgPerDel, "Average us/remove");
            CreateAverageGauge("ncache.average_us_per_datasource_write", _avgPerDSWrite, "Average us/datasource write");
            CreateAverageGauge("ncache.average_us_per_datasource_update", _avgPerDSUpd, "Average us/datasource update");
            CreateAverageGauge("ncache.average_us_per_query_execution", _avgPerQuery, "Average us/Query Execution");
            CreateAverageGauge("ncache.average_us_per_write_thru", _avgPerWriteThru, "Average us/Write-thru");
            CreateAverageGauge("ncache.average_us_per_write_behind", _avgPerWriteBehind, "Average us/Write-behind");
            CreateAverageGauge("ncache.average_us_per_read_thru", _avgPerReadThru, "Average us/Read-thru");
            // A scale of 100 turns the ratio into a percentage: 80 hits over a base of 100 within
            // one second gives 0.8 × 100 = 80.
            CreateAverageGauge("ncache.hits_ratio_percent", _hitsRatio, "Hits ratio/sec (%)", 100);
            CreateAverageGauge("ncache.average_query_size", _avgQuerySize, "Average Query Size");

            // These read the socket server's renderer when the SDK collects. The third argument
            // names a base counter that the first is divided by; null exports the first counter
            // unchanged.
            CreateSocketServerAverageGauge("ncache.average_us_per_addbulk", "Average us/addbulk", "Average us/addbulk base");
            CreateSocketServerAverageGauge("ncache.average_us_per_fetchbulk", "Average us/fetchbulk", "Average us/fetchbulk base");
            CreateSocketServerAverageGauge("ncache.average_us_per_insertbulk", "Average us/insertbulk", "Average us/insertbulk base");
            CreateSocketServerAverageGauge("ncache.average_us_per_removebulk", "Average us/removebulk", "Average us/removebulk base");
            CreateSocketServerAverageGauge("ncache.average_us_per_cache_operation", "Average us/cache operation", null);
            // Plain renderer values, exported as they are read at collection time.
            CreateSocketServerGauge("ncache.requests_per_sec", "Requests/sec");
            CreateSocketServerGauge("ncache.responses_per_sec", "Responses/sec");
            CreateSocketServerGauge("ncache.client_bytes_sent_per_sec", "Client bytes sent/sec");
            CreateSocketServerGauge("ncache.client_bytes_received_per_sec", "Client bytes received/sec");
            CreateSocketServerGauge("ncache.clients.count", "# Clients");
            CreateSocketServerGauge("ncache.event.queue.count", "Event Queue Count");
            CreateSocketServerGauge("ncache.general_notifications.queue.size", "General Notifications Queue Size");
            CreateSocketServerGauge("ncache.response.queue.count", "Response Queue Count");
            CreateSocketServerGauge("ncache.response.queue.size", "Response Queue Size");
            CreateSocketServerGauge("ncache.request_log.count", "Logged Request Count");
            CreateSocketServerGauge("ncache.requests_logged_per_sec", "Requests Logged/sec");
            CreateSocketServerGauge("ncache.request_log.ledger.size", "Request Log Ledger Size");

            // Cluster gauges read the cluster's stats collector, so only clustered caches produce
            // values for them.
            CreateClusterGauge("ncache.cluster_ops_per_sec", "Cluster ops/sec");
            CreateClusterGauge("ncache.cluster.bytes_sent_per_sec", "Bytes sent/sec");
            CreateClusterGauge("ncache.cluster.bytes_received_per_sec", "Bytes received/sec");
            CreateClusterGauge("ncache.cluster.tcp_down_queue.count", "TcpDownQueueCount");
            CreateClusterGauge("ncache.cluster.tcp_up_queue.count", "TcpUpQueueCount");
            CreateClusterGauge("ncache.cluster.bcast_queue.count", "BcastQueueCount");
            CreateClusterGauge("ncache.cluster.mcast_queue.count", "McastQueueCount");
            CreateClusterGauge("ncache.cluster.nagling_msg.count", "NaglingMsgCount");
            CreateClusterGauge("ncache.cluster.socket_send_time_ms", "Socket send time (msec)");
            CreateClusterGauge("ncache.cluster.socket_send_size_bytes", "Socket send size (bytes)");
            CreateClusterGauge("ncache.cluster.socket_recv_time_ms", "Socket recv time (msec)");
            CreateClusterGauge("ncache.cluster.socket_recv_size_bytes", "Socket recv size (bytes)");

            // Each gauge reads its backing field atomically at collection time; the optional last
            // argument sets the unit.
            CreateGauge("ncache.cache.items.count", "Count", () => Interlocked.Read(ref _cacheCount));
            CreateGauge("ncache.cache.size.bytes", "Cache Size", () => Interlocked.Read(ref _cacheSizeInBytes), "bytes");
            CreateGauge("ncache.cache.lastaccess.count", "CacheLastAccessCount", () => Interlocked.Read(ref _cacheLastAccessCount));
            CreateGauge("ncache.writebehind.queue.count", "Write-behind queue count", () => Interlocked.Read(ref _wbQueueCount));
            CreateGauge("ncache.mirror.queue.size", "Mirror queue size", () => Interlocked.Read(ref _mirrorQueueSize));
            CreateGauge("ncache.slidingindex.queue.size", "Sliding Index queue size", () => Interlocked.Read(ref _slidingIndexQueueSize));
            CreateGauge("ncache.writebehind.failureretry.count", "Write-behind failure retry count", () => Interlocked.Read(ref _wbFailureRetryCount));
            // Created here, among the write-behind gauges, but like the other rate counters it
            // exports a total and a per-second gauge.
            _wbEvictionCount = CreateRateCounter("ncache.writebehind.eviction.count", "ncache.writebehind.evictions_per_sec", "Write-behind evictions/sec", "Write behind eviction operations");
            CreateGauge("ncache.writebehind.currentbatch.ops", "Write-behind batch count", () => Interlocked.Read(ref _wbCurrentBatchOps));
            CreateGauge("ncache.query.index.size", "Query Index Size", () => Interlocked.Read(ref _queryIndexSize), "bytes");
            CreateGauge("ncache.eviction.index.size", "Eviction Index Size", () => Interlocked.Read(ref _evictionIndexSize), "bytes");
            CreateGauge("ncache.expiration.index.size", "Expiration Index Size", () => Interlocked.Read(ref _expirationIndexSize), "bytes");
            CreateGauge("ncache.pool.objects.count", "Pooled Objects", () => Interlocked.Read(ref _pooledObjects));
            CreateGauge("ncache.tasks.waiting.count", "MapReduce Waiting Tasks", () => Interlocked.Read(ref _waitingTasksCount));
            CreateGauge("ncache.tasks.running.count", "MapReduce Running Tasks", () => Interlocked.Read(ref _runningTasksCount));
            CreateGauge("ncache.readers.running.count", "Readers Count", () => Interlocked.Read(ref _runningReadersCount));
            CreateGauge("ncache.bridge.queue.count", "Bridge Queue Count", () => Interlocked.Read(ref _bridgeQueueCount));
            CreateGauge("ncache.bridge.queue.size", "Bridge Queue Size", () => Interlocked.Read(ref _bridgeQueueSize), "bytes");

            // Example: EntryType.HashSet yields instrument names "ncache.datatype.hashset.count"
            // and "ncache.datatype.hashset.size". Values are looked up under the names that
            // DataTypeCounters.GetCounterName returns, which are also the keys SetDataTypeCounters
            // writes.
            foreach (var type in DataTypeGaugeTypes)
            {
                var instrumentName = type.ToString().ToLowerInvariant();
                var countKey = DataTypeCounters.GetCounterName(type, " Count");
                var sizeKey = DataTypeCounters.GetCounterName(type, " Size");
                CreateGauge($"ncache.datatype.{instrumentName}.count", countKey,
                    () => ReadDynamicValue(_dataTypeCounterValues, countKey));
                CreateGauge($"ncache.datatype.{instrumentName}.size", sizeKey,
                    () => ReadDynamicValue(_dataTypeCounterValues, sizeKey), "bytes");
            }

            // Pub/sub gauges read the dictionary kept by PubSubCounterSetter and SetPubSubCounter,
            // using the same literal key strings.
            CreateGauge("ncache.pubsub.topics.count", "Topics Count",
                () => ReadDynamicValue(_pubSubCounterValues, "Topics Count"));
            CreateGauge("ncache.pubsub.messages.count", "Messages Count",
                () => ReadDynamicValue(_pubSubCounterValues, "Messages Count"));
            CreateGauge("ncache.pubsub.messagestore.size", "Message Store Size",
                () => ReadDynamicValue(_pubSubCounterValues, "Message Store Size"), "bytes");

            // Registers four rate counters by name in the base class's instrument map, after they
            // have been created above.
            _otlpInstruments.Add("AddPerSec", _addPerSec);
            _otlpInstruments.Add("GetPerSec", _getPerSec);
            _otlpInstruments.Add("HitsPerSec", _hitPerSec);
            _otlpInstruments.Add("MissPerSec", _missPerSec);
        }

        #endregion

        #region Client Cache

        /// <summary>
        /// Runs under _sdkInitLock so concurrent client caches in one process share one meter and
        /// one provider. Each call with a usable endpoint registers that endpoint with the shared
        /// exporter, but only the first call builds the instruments and the provider.
        /// </summary>
        public void InitializeClientCacheMetrics(Hashtable mapping)
        {
            lock (_sdkInitLock)
            {
                // Without an endpoint nothing is created, and _initialized stays false so a later
                // call can still start metrics.
                if (!GetClientCacheMetricsEndpoint(mapping, out var endpoint, out var protocol))
                    return;

                _clientMetricExporter ??= new ClientMetricExporter();
                _clientMetricExporter.Register(null, endpoint, protocol);
                if (!_initialized)
                {
                    _meter = new Meter("Alachisoft.NCache.OPTEL.ClientCache");
                    InitializeCounters();
                    // The reader exports every 1000 ms and allows each export up to 30000 ms.
                    var periodicExportingMetricReader = new PeriodicExportingMetricReader(_clientMetricExporter, 1000, 30000);

                    // Uses the same latency bucket view as the host pipeline, but under its own
                    // meter and service name so client-cache data is kept apart from host data.
                    _meterProvider = OpenTelemetry.Sdk.CreateMeterProviderBuilder()
                        .AddView(
                            instrumentName: "ncache.*latency",
                            metricStreamConfiguration: new ExplicitBucketHistogramConfiguration
                            {
                                Boundaries = LatencyBucketBoundariesUs
                            })
                        .AddMeter("Alachisoft.NCache.OPTEL.ClientCache")
                        .SetResourceBuilder(ResourceBuilder.CreateDefault()
                        .AddService(serviceNamespace: "NCache", serviceName: "NCacheClientCache", serviceVersion: null, autoGenerateServiceInstanceId: true, serviceInstanceId: null))
                        .AddReader(periodicExportingMetricReader)
                        .Build();

                    // Set only after the provider is built, so a throw during building leaves the
                    // next call free to try again.
                    _initialized = true;
                }
            }
        }

        /// <summary>
        /// Reads the "metrics" and "metrics_protocol" entries. A null mapping or a missing key
        /// passes null to TryGetEndpoint, whose result decides whether metrics start.
        /// </summary>
        private bool GetClientCacheMetricsEndpoint(Hashtable mapping, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            return ClientMetricExporter.TryGetEndpoint(
                mapping?["metrics"]?.ToString(),
                mapping?["metrics_protocol"]?.ToString(),
                out endpoint,
                out protocol);
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Every gauge measurement built through this helper carries the instance and node tags.
        /// </summary>
        private Measurement<long> CreateMeasurement(long value) => new(value, _metricTags);

        /// <summary>
        /// A missing key reads as zero, so gauges report 0 until a setter stores a value.
        /// </summary>
        private static long ReadDynamicValue(ConcurrentDictionary<string, long> values, string key)
            => values.TryGetValue(key, out var value) ? value : 0;

        /// <summary>
        /// Pairs a cumulative OTLP counter with a one-second window. The window receives the count
        /// as its sum and zero as its sample count, so only LastSecondTotal is meaningful on it.
        /// </summary>
        private sealed class RateCounter
        {
            private readonly Counter<long> _total;
            private readonly AverageLatencyWindow _window = new();

            public RateCounter(Counter<long> total)
            {
                _total = total;
            }

            public void Add(long count, TagList tags)
            {
                // The total goes to OTLP straight away; the window copy serves only the per-second
                // gauge.
                _total.Add(count, tags);
                _window.Add(count, 0);
            }

            public double LastSecondCount() => _window.LastSecondTotal();
        }

        /// <summary>
        /// A two-slot rolling window keyed by whole monotonic seconds. The current bucket
        /// accumulates in striped sums, and the first Add in a new second moves those totals into
        /// the previous slot. Readers report the most recent complete second, or 0 when that second
        /// had no activity.
        /// </summary>
        private sealed class AverageLatencyWindow
        {
            private readonly object _rollLock = new();
            /// <summary>
            /// -1 marks a window that has never been written and never equals a real second;
            /// _previousSecond uses the same marker.
            /// </summary>
            private long _second = -1;
            private readonly Striped _sum = new();
            private readonly Striped _count = new();
            private long _previousSecond = -1;
            private double _previousSum;
            private double _previousCount;

            // CLOCK_MONOTONIC via Stopwatch.Frequency, independent of CLR-switchable TickCount64.
            private static long CurrentSecond() => Stopwatch.GetTimestamp() / Stopwatch.Frequency;

            /// <summary>
            /// A latency sample contributes its microseconds to the sum and one to the count.
            /// </summary>
            public void Record(double microseconds) => Add(microseconds, 1);

            /// <summary>
            /// Zero parts are skipped, which saves a compare-exchange loop and lets callers feed
            /// only a sum (rate counters, hits) or only a count (hit base).
            /// </summary>
            public void Add(double sum, long count)
            {
                RollOverIfSecondChanged();
                if (sum != 0) _sum.Add(sum);
                if (count != 0) _count.Add(count);
            }

            /// <summary>
            /// Double-checked. The lock-free test keeps the common same-second path off the lock,
            /// and the second test inside the lock stops two threads from rolling twice, which
            /// would overwrite the saved bucket with an empty one.
            /// </summary>
            private void RollOverIfSecondChanged()
            {
                var second = CurrentSecond();
                if (Volatile.Read(ref _second) == second)
                {
                    return;
                }

                lock (_rollLock)
                {
                    if (_second == second)
                    {
                        return;
                    }

                    // The old second is saved as it was, not as second minus one, so readers can
                    // detect gaps. If the last activity was in second 98 and the roll happens in
                    // 101, the previous slot says 98 and readers return 0.
                    _previousSecond = _second;
                    _previousSum = _sum.ReadAndReset();
                    _previousCount = _count.ReadAndReset();
                    // Written last, so a thread passing the lock-free test sees the new second
                    // only after the old bucket has been saved.
                    Volatile.Write(ref _second, second);
                }
            }

            /// <summary>
            /// Example: three samples summing 300 us during second 100. A read at 101 before any
            /// add finds _second 100 equal to 101 minus 1 and returns the live 300 / 3 = 100. After
            /// an add in 101 rolls the window, the saved 300 / 3 still gives 100. A read at 102
            /// with _second still 100 gives 0.
            /// </summary>
            public double LastSecondAverage()
            {
                var second = CurrentSecond();
                lock (_rollLock)
                {
                    if (_second == second - 1)
                    {
                        var count = _count.Read();
                        return count > 0 ? _sum.Read() / count : 0;
                    }

                    if (_second == second && _previousSecond == second - 1 && _previousCount > 0)
                    {
                        return _previousSum / _previousCount;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Chooses the bucket the same way as LastSecondAverage but returns the sum alone,
            /// which for RateCounter is the number of operations in the last full second.
            /// </summary>
            public double LastSecondTotal()
            {
                var second = CurrentSecond();
                lock (_rollLock)
                {
                    if (_second == second - 1)
                    {
                        return _sum.Read();
                    }

                    if (_second == second && _previousSecond == second - 1)
                    {
                        return _previousSum;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Sums doubles across a power-of-two number of slots picked per processor, so threads
            /// on different processors rarely contend on the same slot; readers add all slots
            /// together.
            /// </summary>
            private sealed class Striped
            {
                /// <summary>
                /// Slots are 16 doubles, or 128 bytes, apart, so neighbouring slots never share a
                /// cache line.
                /// </summary>
                private const int SlotStride = 16;
                private const int MaxSlots = 128;
                private readonly double[] _slots;
                private readonly int _slotMask;

                public Striped()
                {
                    // Rounds ProcessorCount up to a power of two capped at 128. For example, 6
                    // processors give 8 slots, a mask of 7 and an array of 8 × 16 = 128 doubles.
                    var slots = 1;
                    while (slots < Environment.ProcessorCount && slots < MaxSlots)
                    {
                        slots <<= 1;
                    }

                    _slotMask = slots - 1;
                    _slots = new double[slots * SlotStride];
                }

                public void Add(double value)
                {
                    // Masking keeps any value of ProcessorSlot.Current inside the slot range;
                    // multiplying by the stride lands on the first double of that slot.
                    var slotIndex = (ProcessorSlot.Current & _slotMask) * SlotStride;
                    double current;
                    double updated;
                    // Interlocked has no double add, so this is a compare-exchange loop that
                    // retries until the exchange returns the value it read. Equals is used instead
                    // of == because double.Equals treats NaN as equal to itself, so a slot holding
                    // NaN cannot make the loop spin forever.
                    do
                    {
                        current = Volatile.Read(ref _slots[slotIndex]);
                        updated = Interlocked.CompareExchange(ref _slots[slotIndex], current + value, current);
                    }
                    while (!updated.Equals(current));
                }

                /// <summary>
                /// Reads each slot in turn, not atomically across slots, so adds that run at the
                /// same time may be only partly included.
                /// </summary>
                public double Read()
                {
                    double total = 0;
                    for (var i = 0; i < _slots.Length; i += SlotStride)
                    {
                        total += Volatile.Read(ref _slots[i]);
                    }

                    return total;
                }

                /// <summary>
                /// Each slot is swapped to zero on its own, so no add is lost. An add that lands
                /// after its slot was swapped is counted in the new bucket.
                /// </summary>
                public double ReadAndReset()
                {
                    double total = 0;
                    for (var i = 0; i < _slots.Length; i += SlotStride)
                    {
                        total += Interlocked.Exchange(ref _slots[i], 0);
                    }

                    return total;
                }
            }
        }

        /// <summary>
        /// A zero start means no Begin ran on this thread, and the sample becomes 0. Example:
        /// 25,000 ticks at a frequency of 10,000,000 give 25,000 × 1,000,000 / 10,000,000 = 2,500
        /// us.
        /// </summary>
        private static double GetElapsedMicroseconds(long startTimestamp)
        {
            if (startTimestamp == 0)
            {
                return 0;
            }

            var elapsed = Stopwatch.GetTimestamp() - startTimestamp;
            return elapsed * 1_000_000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// The gauge closure captures the local rateCounter. If ApplyPublishFilter later nulls the
        /// field, updates stop, but the gauge keeps reading the same window and is held back by its
        /// IsPublished check.
        /// </summary>
        private RateCounter CreateRateCounter(string totalName, string perSecondName, string perfmonCounterName, string description)
        {
            var rateCounter = new RateCounter(_meter.CreateCounter<long>(totalName, "ops", description));
            _meter.CreateObservableGauge<double>(
                perSecondName,
                () =>
                {
                    // An empty array means this collection produces no data point for the gauge,
                    // which is different from reporting zero.
                    if (!IsPublished(perfmonCounterName))
                    {
                        return Array.Empty<Measurement<double>>();
                    }

                    return new[] { new Measurement<double>(rateCounter.LastSecondCount(), _metricTags) };
                },
                description: perfmonCounterName);

            return rateCounter;
        }

        /// <summary>
        /// The default scale of 1 exports the average as it is; only the hits ratio passes 100.
        /// </summary>
        private void CreateAverageGauge(
            string name,
            AverageLatencyWindow average,
            string perfmonCounterName,
            double scale = 1d)
        {
            _meter.CreateObservableGauge<double>(
                name,
                () =>
                {
                    if (!IsPublished(perfmonCounterName))
                    {
                        return Array.Empty<Measurement<double>>();
                    }

                    return new[] { new Measurement<double>(average.LastSecondAverage() * scale, _metricTags) };
                },
                description: perfmonCounterName);
        }

        /// <summary>
        /// Example: a counter of 5,000 with a base of 10 exports 500. A base of 0 or less exports
        /// 0. Nothing is exported when there is no renderer, when IsPORReplica is true, or when the
        /// name is not published.
        /// </summary>
        private void CreateSocketServerAverageGauge(string name, string perfmonCounterName, string baseCounterName)
        {
            _meter.CreateObservableGauge<double>(
                name,
                () =>
                {
                    var renderer = _cacheRuntimeContext?.Render;
                    if (renderer == null || IsPORReplica || !IsPublished(perfmonCounterName))
                    {
                        return Array.Empty<Measurement<double>>();
                    }

                    var numerator = renderer.GetCounterValue(perfmonCounterName);
                    if (baseCounterName != null)
                    {
                        var denominator = renderer.GetCounterValue(baseCounterName);
                        numerator = denominator > 0 ? numerator / denominator : 0;
                    }

                    return new[] { new Measurement<double>(numerator, _metricTags) };
                },
                description: perfmonCounterName);
        }

        /// <summary>
        /// Exports the renderer's current value for the name, under the same renderer, replica and
        /// publish checks as the average variant.
        /// </summary>
        private void CreateSocketServerGauge(string name, string perfmonCounterName)
        {
            _meter.CreateObservableGauge<double>(
                name,
                () =>
                {
                    var renderer = _cacheRuntimeContext?.Render;
                    if (renderer == null || IsPORReplica || !IsPublished(perfmonCounterName))
                    {
                        return Array.Empty<Measurement<double>>();
                    }

                    return new[] { new Measurement<double>(renderer.GetCounterValue(perfmonCounterName), _metricTags) };
                },
                description: perfmonCounterName);
        }

        /// <summary>
        /// The collector exists only when the cache implementation is a ClusterCacheBase with a
        /// cluster. Negative values are left out instead of being exported.
        /// </summary>
        private void CreateClusterGauge(string name, string perfmonCounterName)
        {
            _meter.CreateObservableGauge<double>(
                name,
                () =>
                {
                    var collector = (_cacheRuntimeContext?.CacheImpl as ClusterCacheBase)?.Cluster?.StatsCollector;
                    if (collector == null || IsPORReplica || !IsPublished(perfmonCounterName))
                    {
                        return Array.Empty<Measurement<double>>();
                    }

                    var value = collector.GetCounterValue(perfmonCounterName);
                    return value < 0
                        ? Array.Empty<Measurement<double>>()
                        : new[] { new Measurement<double>(value, _metricTags) };
                },
                description: perfmonCounterName);
        }

        /// <summary>
        /// readValue runs only when the counter is published, so unpublished gauges never touch
        /// their backing fields.
        /// </summary>
        private void CreateGauge(string name, string perfmonCounterName, Func<long> readValue, string unit = null)
        {
            _meter.CreateObservableGauge<long>(
                name,
                () => IsPublished(perfmonCounterName)
                    ? new[] { CreateMeasurement(readValue()) }
                    : Array.Empty<Measurement<long>>(),
                unit: unit,
                description: perfmonCounterName);
        }

        /// <summary>
        /// Takes the reference once so a concurrent ApplyPublishFilter cannot swap the set between
        /// the null test and the lookup. Before filtering, everything passes; after, names are
        /// matched case-insensitively against the trimmed configured names.
        /// </summary>
        private bool IsPublished(string perfmonCounterName)
        {
            var published = _publishedCounters;
            return published == null || published.Contains(perfmonCounterName);
        }

        /// <summary>
        /// With no Category nothing changes and all counters stay published. With Category.Publish
        /// false the set stays empty, and every gauge and recording field is switched off.
        /// </summary>
        private void ApplyPublishFilter()
        {
            if (Category == null)
            {
                return;
            }

            var published = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (Category.Publish && Category.Counters != null)
            {
                foreach (var counter in Category.Counters)
                {
                    // Null entries, unpublished entries and blank names are skipped; surrounding
                    // whitespace is trimmed so it does not affect matching.
                    if (counter != null && counter.Publish && !string.IsNullOrEmpty(counter.Name))
                    {
                        published.Add(counter.Name.Trim());
                    }
                }
            }

            // Assigned before the null-outs below, so each IsPublished call checks the new set.
            _publishedCounters = published;

            // Nulling a recording field makes its update methods no-ops; the instruments stay
            // registered with the meter, and their gauges stay silent through their own publish
            // checks.
            if (!IsPublished("Additions/sec")) _addPerSec = null;
            if (!IsPublished("Fetches/sec")) _getPerSec = null;
            if (!IsPublished("Hits/sec")) _hitPerSec = null;
            if (!IsPublished("Misses/sec")) _missPerSec = null;
            if (!IsPublished("Updates/sec")) _updPerSec = null;
            if (!IsPublished("Deletes/sec")) _delPerSec = null;
            if (!IsPublished("Evictions/sec")) _evictPerSec = null;
            if (!IsPublished("Expirations/sec")) _expiryPerSec = null;
            if (!IsPublished("Pool Rents/sec")) _poolRentsPerSec = null;
            if (!IsPublished("Pool Releases/sec")) _poolReleasesPerSec = null;
            if (!IsPublished("Pool Misses/sec")) _poolMissesPerSec = null;
            if (!IsPublished("Read-thru/sec")) _readThruPerSec = null;
            if (!IsPublished("Write-thru/sec")) _writeThruPerSec = null;
            if (!IsPublished("State Transfer/sec")) _stateTxfrPerSec = null;
            if (!IsPublished("Data balance/sec")) _dataBalPerSec = null;
            if (!IsPublished("Write-behind/sec")) _writeBehindPerSec = null;
            if (!IsPublished("Write-behind evictions/sec")) _wbEvictionCount = null;
            if (!IsPublished("Datasource failed operations/sec")) _dsFailedOpsPerSec = null;
            if (!IsPublished("Datasource updates/sec")) _dsUpdatePerSec = null;
            if (!IsPublished("Queries/sec")) _queryPerSec = null;
            if (!IsPublished("MapReduce Mapped/sec")) _mappedPerSec = null;
            if (!IsPublished("MapReduce Combined/sec")) _combinedPerSec = null;
            if (!IsPublished("MapReduce Reduced/sec")) _reducedPerSec = null;
            if (!IsPublished("Messages Published/sec")) _messagePublishedPerSec = null;
            if (!IsPublished("Messages Delivered/sec")) _messageDeliverPerSec = null;
            if (!IsPublished("Messages Expired/sec")) _messageExpiredPerSec = null;
            if (!IsPublished("Events Published/sec")) _eventsPublishedPerSec = null;
            if (!IsPublished("Events Overwritten/sec")) _eventsOverwrittenPerSec = null;

            // The bridge totals are filtered under names without "/sec", separately from their
            // per-second forms.
            if (!IsPublished("Bridge Operations Received")) _bridgeOpsReceived = null;
            if (!IsPublished("Bridge Operations Sent")) _bridgeOpsSent = null;
            if (!IsPublished("Bridge Operations Received/sec")) _bridgeOpsReceivedPerSec = null;
            if (!IsPublished("Bridge Operations Sent/sec")) _bridgeOpsSentPerSec = null;

            // Nulling a histogram also stops its rolling average, because RecordLatency returns
            // early on a null histogram and the averages themselves are readonly.
            if (!IsPublished("Average us/fetch")) _msecPerGetHistogram = null;
            if (!IsPublished("Average us/add")) _msecPerAddHistogram = null;
            if (!IsPublished("Average us/insert")) _msecPerUpdHistogram = null;
            if (!IsPublished("Average us/remove")) _msecPerDelHistogram = null;
            if (!IsPublished("Average us/datasource write")) _msecPerDSWriteHistogram = null;
            if (!IsPublished("Average us/datasource update")) _msecPerDSUpdHistogram = null;
            if (!IsPublished("Average us/Query Execution")) _msecPerQueryHistogram = null;
            if (!IsPublished("Average us/Write-thru")) _msecPerWriteThruHistogram = null;
            if (!IsPublished("Average us/Write-behind")) _msecPerWriteBehindHistogram = null;
            if (!IsPublished("Average us/Read-thru")) _msecPerReadThruHistogram = null;
            // The same nulled windows are still held by their gauges, which stay silent through
            // IsPublished.
            if (!IsPublished("Hits ratio/sec (%)")) _hitsRatio = null;
            if (!IsPublished("Average Query Size")) _avgQuerySize = null;
        }

        /// <summary>
        /// Records latency on the Histogram for aggregation and also updates
        /// an OTEL-native rolling One-Second Average gauge
        /// </summary>
        private void RecordLatency(
            Histogram<double> histogram,
            AverageLatencyWindow average,
            double microseconds)
        {
            // A null histogram means the latency is unpublished or the instruments were never
            // created; both the histogram and the average are then skipped.
            if (histogram == null)
            {
                return;
            }

            histogram.Record(microseconds, _metricTags);
            average.Record(microseconds);
        }

        /// <summary>
        /// This is used to set the boundaries for all the latency histograms
        /// </summary>
        private static MeterProviderBuilder AddLatencyView(MeterProviderBuilder builder)
        {
            // Matches every instrument whose name starts with "ncache." and ends in "latency",
            // such as "ncache.write-thru.latency", and gives it the microsecond boundaries.
            return builder.AddView(
                instrumentName: "ncache.*latency",
                metricStreamConfiguration: new ExplicitBucketHistogramConfiguration
                {
                    Boundaries = LatencyBucketBoundariesUs
                });
        }
        #endregion

        /// <summary>
        /// Tags exported data with the NCache namespace and the host-process service name; the SDK
        /// generates the service instance ID.
        /// </summary>
        private ResourceBuilder SetResource()
        {
            var machineName = Dns.GetHostName();
            var processId = Process.GetCurrentProcess().Id;

            return ResourceBuilder.CreateDefault()
                .AddService(
                    serviceNamespace: "NCache",
                    serviceName: "NCacheCacheHostProcess",
                    serviceVersion: null,
                    autoGenerateServiceInstanceId: true,
                    serviceInstanceId: null);
        }
        /// <summary>
        /// Double-checked under _sdkInitLock so the provider is built at most once. Returning
        /// without a configuration leaves the provider null, so a later call can try again.
        /// </summary>
        private void BuildOpenTelemetrySdkPipeline(OpenTelemetryConfig config)
        {
            if (_meterProvider == null)
            {
                lock (_sdkInitLock)
                {
                    if (_meterProvider == null)
                    {
                        // GetOtlpConfiguration decides from config whether an endpoint and
                        // protocol are available; with none, no provider is built.
                        if (!GetOtlpConfiguration(out var endpoint, out var protocol, config))
                        {
                            return;
                        }
                        _meterProvider = OpenTelemetry.Sdk.CreateMeterProviderBuilder()
                            .AddView(
                                instrumentName: "ncache.*latency",
                                metricStreamConfiguration: new ExplicitBucketHistogramConfiguration
                                {
                                    Boundaries = LatencyBucketBoundariesUs
                                })
                            .AddMeter("Alachisoft.NCache.OPTEL.Stats")
                            .SetResourceBuilder(SetResource())
                            .AddOtlpExporter((exporterOptions, metricReaderOptions) =>
                            {
                                exporterOptions.Endpoint = endpoint;
                                exporterOptions.Protocol = protocol;
                                // An export interval of 1000 ms matches the one-second windows, so
                                // each export sees a freshly completed second.
                                metricReaderOptions.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = 1000;
                            })
                            .Build();
                    }
                }
            }
        }

        /// <summary>
        /// Example: "mycache" with process 4242 and port 9800 in-process gives "mycache -
        /// 4242:9800"; out of process the name is returned unchanged.
        /// </summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            if (inProc)
            {
                return string.Concat(instanceName, " - ", Process.GetCurrentProcess().Id, ":", port);
            }
            else
            {
                return instanceName;
            }
        }

        /// <summary>
        /// Builds a snapshot keyed by the IDs from _counterIDMap. Each lookup has its own fallback
        /// value for a null result, and a fallback means that counter is left out of the snapshot.
        /// </summary>
        public override IntervalCounterDataCollection Data
        {
            get
            {
                Dictionary<short, double> values = new Dictionary<short, double>();
                // Locks the base class's instrument map, so this snapshot is serialized with any
                // other code that takes the same lock.
                lock (_otlpInstruments)
                {
                    var CacheCountID = _counterIDMap?.GetCounerID("ncache.cache.items.count") ?? -10;
                    var CacheSizeID = _counterIDMap?.GetCounerID("ncache.cache.size.bytes") ?? -11;
                    var ClusterOpsID = _counterIDMap?.GetCounerID("Cluster ops/sec") ?? -12;

                    if (CacheCountID != -10)
                        values.Add(CacheCountID, Interlocked.Read(ref _cacheCount));

                    if (CacheSizeID != -11)
                        values.Add(CacheSizeID, Interlocked.Read(ref _cacheSizeInBytes));

                    // Cluster ops are added only for clustered caches whose cluster has a stats
                    // collector; a null counter value counts as 0.
                    if (_cacheRuntimeContext?.CacheImpl is ClusterCacheBase clusterCache)
                    {
                        if (clusterCache.Cluster?.StatsCollector != null)
                        {
                            if (ClusterOpsID != -12)
                            {
                                var counterVal = clusterCache.Cluster.StatsCollector.GetClusterOpsPerSec("Cluster ops/sec")?.Value ?? 0;
                                values.Add(ClusterOpsID, counterVal);
                            }
                        }
                    }
                }

                // The timestamp is taken in UTC when the snapshot is built, and the replica flag
                // comes from IsPORReplica.
                return new IntervalCounterDataCollection { Values = values, Timestamp = DateTime.UtcNow, FromReplica = IsPORReplica, PublisherType = PublisherType, InstanceName = InstanceName };
            }
        }

        /// <summary>
        /// Always true; this collector performs no access check of its own.
        /// </summary>
        public bool UserHasAccessRights => true;

        public ILogger NCacheLog { get => _ncacheLog; set => _ncacheLog = value; }

        /// <summary>
        /// Success depends only on the category being published; no instruments are created here.
        /// </summary>
        internal override void PopulateCounters()
        {
            if (Category != null && Category.Publish)
                _populationSuccessful = true;
        }

        #region Public Counter Update Methods

        internal void RecordAddOperation(long count = 1)
        {
            // Null while unpublished or before instruments exist, in which case the call does
            // nothing.
            _addPerSec?.Add(count, _metricTags);
        }

        internal void RecordGetOperation(long count = 1)
        {
            _getPerSec?.Add(count, _metricTags);
        }

        internal void RecordHitOperation(long count = 1)
        {
            _hitPerSec?.Add(count, _metricTags);
        }

        internal void RecordMissOperation(long count = 1)
        {
            _missPerSec?.Add(count, _metricTags);
        }

        /// <summary>
        /// Overwrites rather than adds; the additive form is IncrementCountStatsBy.
        /// </summary>
        internal void UpdateItemCount(long absoluteCount)
        {
            Interlocked.Exchange(ref _cacheCount, absoluteCount);
        }

        /// <summary>
        /// Overwrites rather than adds; IncrementCacheSizeBy is the additive form.
        /// </summary>
        internal void UpdateCacheSize(long absoluteSize)
        {
            Interlocked.Exchange(ref _cacheSizeInBytes, absoluteSize);
        }

        #endregion

        #region StatisticCounter Implementation

        /// <summary>
        /// Only applies the publish filter; the parameters are ignored. It has to follow
        /// InitializeCounters, or the counters created afterwards would ignore the filter's
        /// null-outs.
        /// </summary>
        public void InitializePerfCounters(bool inproc, bool ModuleConfigured = false, bool registerAsMonitorable = true)
        {
            ApplyPublishFilter();
        }

        /// <summary>
        /// Despite the name, this sets the item count absolutely through UpdateItemCount.
        /// </summary>
        public void IncrementCountStats(long count)
        {
            UpdateItemCount(count);
        }

        /// <summary>
        /// Despite the name, this overwrites the last-access count with the given value.
        /// </summary>
        public void IncrementCacheLastAccessCountStats(long count)
        {
            Interlocked.Exchange(ref _cacheLastAccessCount, count);
        }

        /// <summary>
        /// The additive form: the count moves by the given amount, which may be negative.
        /// </summary>
        public void IncrementCountStatsBy(long count)
        {
            Interlocked.Add(ref _cacheCount, count);
        }

        /// <summary>
        /// Hits go to the rate counter only; the hits-ratio window has its own methods below.
        /// </summary>
        public void IncrementHitsPerSecStats()
        {
            RecordHitOperation(1);
        }

        public void IncrementByHitsPerSecStats(long value)
        {
            RecordHitOperation(value);
        }

        public void IncrementMissPerSecStats()
        {
            RecordMissOperation(1);
        }

        public void IncrementByMissPerSecStats(long value)
        {
            RecordMissOperation(value);
        }

        /// <summary>
        /// Adds one hit to the ratio window's sum; the Base methods add to its count, and the gauge
        /// divides the two.
        /// </summary>
        public void IncrementHitsRatioPerSecStats()
        {
            _hitsRatio?.Add(1, 0);
        }

        /// <summary>
        /// Adds one to the ratio's base, the count that hits are divided by.
        /// </summary>
        public void IncrementHitsRatioPerSecBaseStats()
        {
            _hitsRatio?.Add(0, 1);
        }

        /// <summary>
        /// Adds value hits to the ratio's sum at once.
        /// </summary>
        public void IncrementByHitsRatioPerSecStats(long value)
        {
            _hitsRatio?.Add(value, 0);
        }

        /// <summary>
        /// Adds value to the ratio's base at once.
        /// </summary>
        public void IncrementByHitsRatioPerSecBaseStats(long value)
        {
            _hitsRatio?.Add(0, value);
        }

        /// <summary>
        /// Counts fetches only; hits and misses are recorded separately.
        /// </summary>
        public void IncrementGetPerSecStats()
        {
            RecordGetOperation(1);
        }

        public void IncrementByGetPerSecStats(long value)
        {
            RecordGetOperation(value);
        }

        public void IncrementAddPerSecStats()
        {
            RecordAddOperation(1);
        }

        public void IncrementByAddPerSecStats(long value)
        {
            RecordAddOperation(value);
        }

        /// <summary>
        /// Feeds the update rate counter that ApplyPublishFilter may have nulled.
        /// </summary>
        public void IncrementUpdPerSecStats()
        {
            _updPerSec?.Add(1, _metricTags);
        }

        public void IncrementByUpdPerSecStats(long value)
        {
            _updPerSec?.Add(value, _metricTags);
        }

        public void IncrementDelPerSecStats()
        {
            _delPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// Adds a long batch to the delete rate.
        /// </summary>
        public void IncrementByDelPerSecStats(long value)
        {
            _delPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// int overload with the same effect, adding value to the delete rate.
        /// </summary>
        public void IncrementDelPerSecStats(int value)
        {
            _delPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Evictions feed their own rate counter, apart from write-behind evictions.
        /// </summary>
        public void IncrementEvictPerSecStats()
        {
            _evictPerSec?.Add(1, _metricTags);
        }

        public void IncrementEvictPerSecStatsBy(long value)
        {
            _evictPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Expirations feed their own rate counter and gauge.
        /// </summary>
        public void IncrementExpiryPerSecStats()
        {
            _expiryPerSec?.Add(1, _metricTags);
        }

        public void IncrementExpiryPerSecStatsBy(long value)
        {
            _expiryPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// The pool methods take counts only, with no single-step variants.
        /// </summary>
        public void IncrementPoolRentsPerSecBy(long value)
        {
            _poolRentsPerSec?.Add(value, _metricTags);
        }

        public void IncrementPoolReleasesPerSecBy(long value)
        {
            _poolReleasesPerSec?.Add(value, _metricTags);
        }

        public void IncrementPoolMissesPerSecBy(long value)
        {
            _poolMissesPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Read-through operations are counted here; their latency is timed by the ReadThru sample
        /// methods.
        /// </summary>
        public void IncrementReadThruPerSec()
        {
            _readThruPerSec?.Add(1, _metricTags);
        }

        public void IncrementReadThruPerSecBy(long value)
        {
            _readThruPerSec?.Add(value, _metricTags);
        }

        public void IncrementWriteThruPerSec()
        {
            _writeThruPerSec?.Add(1, _metricTags);
        }

        public void IncrementWriteThruPerSecBy(long value)
        {
            _writeThruPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Stores the start on this thread; the matching End must run on the same thread.
        /// </summary>
        public void MsecPerGetBeginSample()
        {
            _getStartTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Records the time since this thread's last Begin into the fetch histogram and its
        /// average.
        /// </summary>
        public void MsecPerGetEndSample()
        {
            RecordLatency(_msecPerGetHistogram, _avgPerGet, GetElapsedMicroseconds(_getStartTimestamp));
        }

        public void MsecPerAddBeginSample()
        {
            _addStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerAddEndSample()
        {
            RecordLatency(_msecPerAddHistogram, _avgPerAdd, GetElapsedMicroseconds(_addStartTimestamp));
        }

        public void MsecPerUpdBeginSample()
        {
            _updStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerUpdEndSample()
        {
            RecordLatency(_msecPerUpdHistogram, _avgPerUpd, GetElapsedMicroseconds(_updStartTimestamp));
        }

        public void MsecPerDelBeginSample()
        {
            _delStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerDelEndSample()
        {
            RecordLatency(_msecPerDelHistogram, _avgPerDel, GetElapsedMicroseconds(_delStartTimestamp));
        }

        /// <summary>
        /// Does nothing; there is no state-transfer value to reset here.
        /// </summary>
        public void ResetStateTransferPerfmonCounter()
        {
        }

        /// <summary>
        /// State transfer is counted as a rate only.
        /// </summary>
        public void IncrementStateTxfrPerSecStats()
        {
            _stateTxfrPerSec?.Add(1, _metricTags);
        }

        public void IncrementStateTxfrPerSecStatsBy(long value)
        {
            _stateTxfrPerSec?.Add(value, _metricTags);
        }

        public void IncrementDataBalPerSecStats()
        {
            _dataBalPerSec?.Add(1, _metricTags);
        }

        public void IncrementDataBalPerSecStatsBy(long value)
        {
            _dataBalPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Overwrites the write-behind queue count.
        /// </summary>
        public void SetWBQueueCounter(long value)
        {
            Interlocked.Exchange(ref _wbQueueCount, value);
        }

        /// <summary>
        /// Despite the name, this overwrites the mirror queue size.
        /// </summary>
        public void IncrementMirrorQueueSizeStats(long count)
        {
            Interlocked.Exchange(ref _mirrorQueueSize, count);
        }

        /// <summary>
        /// Despite the name, this overwrites the sliding-index queue size.
        /// </summary>
        public void IncrementSlidingIndexQueueSizeStats(long count)
        {
            Interlocked.Exchange(ref _slidingIndexQueueSize, count);
        }

        public void IncrementWriteBehindPerSec()
        {
            _writeBehindPerSec?.Add(1, _metricTags);
        }

        public void IncrementWriteBehindPerSecBy(long value)
        {
            _writeBehindPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Sets the retry count absolutely; decrementWBFailureRetryCounter then lowers it one step
        /// at a time.
        /// </summary>
        public void SetWBFailureRetryCounter(long value)
        {
            Interlocked.Exchange(ref _wbFailureRetryCount, value);
        }

        /// <summary>
        /// Lowers the retry count by one; nothing stops it from going below zero.
        /// </summary>
        public void decrementWBFailureRetryCounter()
        {
            Interlocked.Decrement(ref _wbFailureRetryCount);
        }

        /// <summary>
        /// Feeds the write-behind eviction rate counter, which is null when that counter is
        /// unpublished.
        /// </summary>
        public void IncrementWBEvictionRate()
        {
            _wbEvictionCount?.Add(1, _metricTags);
        }

        /// <summary>
        /// Failed data-source operations have their own rate counter.
        /// </summary>
        public void IncrementDSFailedOpsPerSec()
        {
            _dsFailedOpsPerSec?.Add(1, _metricTags);
        }

        public void IncrementDSFailedOpsPerSecBy(long value)
        {
            _dsFailedOpsPerSec?.Add(value, _metricTags);
        }

        public void IncrementDSUpdatePerSec()
        {
            _dsUpdatePerSec?.Add(1, _metricTags);
        }

        public void IncrementDSUpdatePerSecBy(long value)
        {
            _dsUpdatePerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Shares the thread-static timing pattern of the other Begin methods.
        /// </summary>
        public void MsecPerDSWriteBeginSample()
        {
            _dsWriteStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerDSWriteEndSample()
        {
            RecordLatency(_msecPerDSWriteHistogram, _avgPerDSWrite, GetElapsedMicroseconds(_dsWriteStartTimestamp));
        }

        /// <summary>
        /// Example: a bulk of 4 that took 1,200 us records 300 us per item. A bulkCount of 0 or
        /// less divides by 1.
        /// </summary>
        public void MsecPerDSWriteEndSample(long bulkCount)
        {
            RecordLatency(
                _msecPerDSWriteHistogram,
                _avgPerDSWrite,
                GetElapsedMicroseconds(_dsWriteStartTimestamp) / Math.Max(1, bulkCount));
        }

        public void MsecPerDSUpdBeginSample()
        {
            _dsUpdStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerDSUpdEndSample()
        {
            RecordLatency(_msecPerDSUpdHistogram, _avgPerDSUpd, GetElapsedMicroseconds(_dsUpdStartTimestamp));
        }

        /// <summary>
        /// Per-item update latency for a bulk, with the same Math.Max guard against a zero divisor.
        /// </summary>
        public void MsecPerDSUpdEndSample(long bulkCount)
        {
            RecordLatency(
                _msecPerDSUpdHistogram,
                _avgPerDSUpd,
                GetElapsedMicroseconds(_dsUpdStartTimestamp) / Math.Max(1, bulkCount));
        }

        /// <summary>
        /// Overwrites the current batch size.
        /// </summary>
        public void SetWBCurrentBatchOpsCounter(long value)
        {
            Interlocked.Exchange(ref _wbCurrentBatchOps, value);
        }

        /// <summary>
        /// Adds value bytes, which may be negative, to the tracked size.
        /// </summary>
        public void IncrementCacheSizeBy(long value)
        {
            Interlocked.Add(ref _cacheSizeInBytes, value);
        }

        /// <summary>
        /// Raises the size by one byte, not by one item.
        /// </summary>
        public void IncrementCacheSize()
        {
            Interlocked.Increment(ref _cacheSizeInBytes);
        }

        /// <summary>
        /// Sets the size absolutely by going through UpdateCacheSize.
        /// </summary>
        public void SetCacheSize(long value)
        {
            UpdateCacheSize(value);
        }

        /// <summary>
        /// Sets the query index size absolutely; the Increment methods below add to it.
        /// </summary>
        public void SetQueryIndexSize(long value)
        {
            Interlocked.Exchange(ref _queryIndexSize, value);
        }

        public void IncrementQueryIndexSizeBy(long value)
        {
            Interlocked.Add(ref _queryIndexSize, value);
        }

        public void IncrementQueryIndexSize()
        {
            Interlocked.Increment(ref _queryIndexSize);
        }

        /// <summary>
        /// Sets the eviction index size absolutely; the Increment methods below add to it.
        /// </summary>
        public void SetEvictionIndexSize(long value)
        {
            Interlocked.Exchange(ref _evictionIndexSize, value);
        }

        public void IncrementEvictionIndexSizeBy(long value)
        {
            Interlocked.Add(ref _evictionIndexSize, value);
        }

        public void IncrementEvictionIndexSize()
        {
            Interlocked.Increment(ref _evictionIndexSize);
        }

        /// <summary>
        /// Only a setter exists for the expiration index size.
        /// </summary>
        public void SetExpirationIndexSize(long value)
        {
            Interlocked.Exchange(ref _expirationIndexSize, value);
        }

        /// <summary>
        /// Overwrites the pooled-object count.
        /// </summary>
        public void SetPooledObjects(long value)
        {
            Interlocked.Exchange(ref _pooledObjects, value);
        }

        public void SetGroupIndexSize(long value)
        {
            // Group indexes do not have an OTLP counter in this collector.
        }

        public void IncrementGroupIndexSizeBy(long value)
        {
            // Group indexes do not have an OTLP counter in this collector.
        }

        public void IncrementGroupIndexSize()
        {
            // Group indexes do not have an OTLP counter in this collector.
        }

        /// <summary>
        /// Despite the name, this adds value to the query rate exactly as IncrementQueryPerSecBy
        /// does.
        /// </summary>
        public void SetQueryPerSec(long value)
        {
            _queryPerSec?.Add(value, _metricTags);
        }

        public void IncrementQueryPerSecBy(long value)
        {
            _queryPerSec?.Add(value, _metricTags);
        }

        public void IncrementQueryPerSec()
        {
            _queryPerSec?.Add(1, _metricTags);
        }

        public void MsecPerQueryExecutionTimeBeginSample()
        {
            _queryStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerQueryExecutionTimeEndSample()
        {
            RecordLatency(_msecPerQueryHistogram, _avgPerQuery, GetElapsedMicroseconds(_queryStartTimestamp));
        }

        /// <summary>
        /// Adds the query's size to the sum and one to the count, so the gauge shows the mean size
        /// per query over the last second; sizes 10 and 30 give 20.
        /// </summary>
        public void IncrementAvgQuerySize(long value)
        {
            _avgQuerySize?.Add(value, 1);
        }

        /// <summary>
        /// Sets the waiting-task count absolutely; the methods below adjust it.
        /// </summary>
        public void WaitingTasksCount(long value)
        {
            Interlocked.Exchange(ref _waitingTasksCount, value);
        }

        public void IncrementWaitingTasks()
        {
            Interlocked.Increment(ref _waitingTasksCount);
        }

        public void DecrementWaitingTasks()
        {
            Interlocked.Decrement(ref _waitingTasksCount);
        }

        public void IncrementWaitingTasksBy(long value)
        {
            Interlocked.Add(ref _waitingTasksCount, value);
        }

        /// <summary>
        /// Sets the running-task count absolutely; the methods below adjust it.
        /// </summary>
        public void RunningTasksCount(long value)
        {
            Interlocked.Exchange(ref _runningTasksCount, value);
        }

        public void IncrementRunningTasks()
        {
            Interlocked.Increment(ref _runningTasksCount);
        }

        public void DecrementRunningTasks()
        {
            Interlocked.Decrement(ref _runningTasksCount);
        }

        public void IncrementRunningTasksBy(long value)
        {
            Interlocked.Add(ref _runningTasksCount, value);
        }

        /// <summary>
        /// Adds value to the mapped rate rather than setting it.
        /// </summary>
        public void MappedPerSec(long value)
        {
            _mappedPerSec?.Add(value, _metricTags);
        }

        public void IncrementMappedPerSecRate()
        {
            _mappedPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// Adds value to the combined rate rather than setting it.
        /// </summary>
        public void CombinedPerSec(long value)
        {
            _combinedPerSec?.Add(value, _metricTags);
        }

        public void IncrementCombinedPerSecRate()
        {
            _combinedPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// Adds value to the reduced rate rather than setting it.
        /// </summary>
        public void ReducedPerSec(long value)
        {
            _reducedPerSec?.Add(value, _metricTags);
        }

        public void IncrementReducedPerSecRate()
        {
            _reducedPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// The running-readers gauge moves only through this method and DecrementRunningReaders.
        /// </summary>
        public void IncrementRunningReaders()
        {
            Interlocked.Increment(ref _runningReadersCount);
        }

        public void DecrementRunningReaders()
        {
            Interlocked.Decrement(ref _runningReadersCount);
        }

        /// <summary>
        /// Does nothing; no publish-latency instrument is recorded here.
        /// </summary>
        public void IncrementMsecPerMessagePublish(long count)
        {
        }

        /// <summary>
        /// Increment adds count and Decrement subtracts it; an absent key starts at count or minus
        /// count, and any other operator is ignored. AddOrUpdate may call the update delegate more
        /// than once under contention, which is harmless because the delegate has no side effects.
        /// </summary>
        public void PubSubCounterSetter(string counterType, PerformanceOperator counterOperation, long count = 1)
        {
            if (counterOperation == PerformanceOperator.Increment)
            {
                _pubSubCounterValues.AddOrUpdate(counterType, count, (k, old) => old + count);
            }
            else if (counterOperation == PerformanceOperator.Decrement)
            {
                _pubSubCounterValues.AddOrUpdate(counterType, -count, (k, old) => old - count);
            }
        }

        /// <summary>
        /// Overwrites the value stored under counterType.
        /// </summary>
        public void SetPubSubCounter(long value, string counterType)
        {
            _pubSubCounterValues[counterType] = value;
        }

        /// <summary>
        /// Adds count published messages to the pub/sub rate.
        /// </summary>
        public void IncrementMessagePublishedPerSec(long count = 1)
        {
            _messagePublishedPerSec?.Add(count, _metricTags);
        }

        public void IncrementMessageDeliverPerSec()
        {
            _messageDeliverPerSec?.Add(1, _metricTags);
        }

        public void IncrementMessageDeliverPerSec(long value)
        {
            _messageDeliverPerSec?.Add(value, _metricTags);
        }

        public void IncrementMessageExpiredPerSec(long value)
        {
            _messageExpiredPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            // This method is not supported in OpenTelemetry collector
            return 0;
        }

        /// <summary>
        /// Write-through timing uses the same thread-static Begin/End pattern.
        /// </summary>
        public void MsecPerWriteThruAvgBeginSample()
        {
            _writeThruStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerWriteThruAvgEndSample()
        {
            RecordLatency(_msecPerWriteThruHistogram, _avgPerWriteThru, GetElapsedMicroseconds(_writeThruStartTimestamp));
        }

        /// <summary>
        /// Begins write-behind timing for its matching MsecPerWriteBehindAvgEndSample call.
        /// </summary>
        public void MsecPerWriteBehindvgBeginSample()
        {
            _writeBehindStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerWriteBehindAvgEndSample()
        {
            RecordLatency(_msecPerWriteBehindHistogram, _avgPerWriteBehind, GetElapsedMicroseconds(_writeBehindStartTimestamp));
        }

        /// <summary>
        /// Begins read-through timing for its matching End call on the same thread.
        /// </summary>
        public void MsecPerReadThruAvgBeginSample()
        {
            _readThruStartTimestamp = Stopwatch.GetTimestamp();
        }

        public void MsecPerReadThruAvgEndSample()
        {
            RecordLatency(_msecPerReadThruHistogram, _avgPerReadThru, GetElapsedMicroseconds(_readThruStartTimestamp));
        }

        /// <summary>
        /// Copies the count and size for one type into the dictionary that the data-type gauges
        /// read.
        /// </summary>
        public void SetDataTypeCounters(DataTypeCounters counters, EntryType Type)
        {
            var countKey = DataTypeCounters.GetCounterName(Type, " Count");
            var sizeKey = DataTypeCounters.GetCounterName(Type, " Size");
            _dataTypeCounterValues[countKey] = counters.GetCounterValue(countKey);
            _dataTypeCounterValues[sizeKey] = counters.GetCounterValue(sizeKey);
        }

        /// <summary>
        /// A null argument changes nothing. Every EntryType value is tried separately, and an
        /// exception for one type is swallowed so the loop moves on to the next.
        /// </summary>
        public void SetAllDataTypeCounters(DataTypeCounters counters)
        {
            if (counters == null)
            {
                return;
            }

            foreach (EntryType type in Enum.GetValues(typeof(EntryType)))
            {
                try
                {
                    var countKey = DataTypeCounters.GetCounterName(type, " Count");
                    var sizeKey = DataTypeCounters.GetCounterName(type, " Size");
                    _dataTypeCounterValues[countKey] = counters.GetCounterValue(countKey);
                    _dataTypeCounterValues[sizeKey] = counters.GetCounterValue(sizeKey);
                }
                catch
                {
                    // Data structure type may not support these counters
                }
            }
        }

        /// <summary>
        /// Overwrites the bridge queue count.
        /// </summary>
        public void SetBridgeQueueCount(long count)
        {
            Interlocked.Exchange(ref _bridgeQueueCount, count);
        }

        /// <summary>
        /// Overwrites the bridge queue size.
        /// </summary>
        public void SetBridgeQueueSize(long size)
        {
            Interlocked.Exchange(ref _bridgeQueueSize, size);
        }

        /// <summary>
        /// Adds to the cumulative total, without a per-second window.
        /// </summary>
        public void IncrementBridgeOperationsReceived(int count)
        {
            _bridgeOpsReceived?.Add(count, _metricTags);
        }

        public void IncrementBridgeOperationsSent(int count)
        {
            _bridgeOpsSent?.Add(count, _metricTags);
        }

        /// <summary>
        /// Feeds the bridge per-second rate counter.
        /// </summary>
        public void IncrementBridgeOperationsReceivedPerSec(int count)
        {
            _bridgeOpsReceivedPerSec?.Add(count, _metricTags);
        }

        public void IncrementBridgeOperationsSentPerSec(int count)
        {
            _bridgeOpsSentPerSec?.Add(count, _metricTags);
        }

        /// <summary>
        /// The two queue values return to zero. Counters are cumulative, so adding zero to them
        /// leaves their totals as they are.
        /// </summary>
        public void ResetBridgeCounters()
        {
            SetBridgeQueueSize(0);
            SetBridgeQueueCount(0);

            _bridgeOpsReceived?.Add(0, _metricTags);
            _bridgeOpsSent?.Add(0, _metricTags);
        }

        /// <summary>
        /// Does nothing; bridge latency is not recorded here.
        /// </summary>
        public void MsecPerBridgeOpBeginSample()
        {
        }

        /// <summary>
        /// Does nothing, whatever the operation count.
        /// </summary>
        public void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1)
        {
        }

        /// <summary>
        /// Adds one event to the published-events rate.
        /// </summary>
        public void IncrementEventsPublishedPerSec()
        {
            _eventsPublishedPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// Adds one event to the overwritten-events rate.
        /// </summary>
        public void IncrementEventsOverwrittenPerSec()
        {
            _eventsOverwrittenPerSec?.Add(1, _metricTags);
        }

        #endregion


        /// <summary>
        /// The meter is disposed first, then the provider. _meterProvider is still the old
        /// reference at the null test, so the exporter is disposed directly only when no provider
        /// was ever built. All three fields are then nulled, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            _meter?.Dispose();
            _meterProvider?.Dispose();

            if (_meterProvider == null)
            {
                _clientMetricExporter?.Dispose();
            }

            _meterProvider = null;
            _clientMetricExporter = null;
            _meter = null;
        }
    }
}
