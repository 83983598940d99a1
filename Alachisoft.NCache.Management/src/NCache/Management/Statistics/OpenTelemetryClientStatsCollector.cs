/*
 * Feeds NCache client statistics into OpenTelemetry instruments on one Meter and exports them
 * through a periodic reader that hands batches to a ClientMetricExporter. Callers use the
 * StatisticsCounter increment and sample methods, and each one forwards to a RateCounter, a
 * PublishedHistogram, or a plain long that an observable gauge reads. A RateCounter pairs a
 * monotonic total with an observable per-second gauge. Instruments exist only after the first
 * Initialize call that yields a metrics endpoint; before that the null-conditional calls make rate
 * and latency recording do nothing, while queue, poll and message values still accumulate. A
 * category filter mutes every instrument whose perfmon counter name is not marked published; it
 * comes from a Category set through the interface or read from monitoring configuration, and
 * Initialize, ServerLost and Dispose serialize on one lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;

namespace Alachisoft.NCache.Management.Statistics
{
    public class OpenTelemetryClientStatsCollector : StatisticsCounter, IDisposable
    {
        /// <summary>
        /// Created by the first successful Initialize and disposed in Dispose; every instrument
        /// below is created on it.
        /// </summary>
        private Meter _meter;
        /// <summary>
        /// Holds the periodic reader that drives collection and export; built once in Initialize
        /// and released in Dispose.
        /// </summary>
        private MeterProvider _meterProvider;
        private string _instanceName;
        /// <summary>
        /// Instance, node and source tags attached to every measurement this collector emits; built
        /// once in the constructor and never changed.
        /// </summary>
        private readonly TagList _metricTags;

        /// <summary>
        /// Rate counters stay null until Initialize builds them, so every Add call on them goes
        /// through ?. and records nothing before then.
        /// </summary>
        private RateCounter _getPerSec;
        private RateCounter _addPerSec;
        private RateCounter _updatePerSec;
        private RateCounter _deletePerSec;
        private RateCounter _readOperationsPerSec;
        private RateCounter _writeOperationsPerSec;
        private RateCounter _clientRequestsPerSec;
        private RateCounter _clientResponsesPerSec;
        private RateCounter _compressionPerSec;
        private RateCounter _eventsTriggeredPerSec;
        private RateCounter _messagePublishedPerSec;
        private RateCounter _messageDeliveredPerSec;
        private RateCounter _totalClientRequestsPerSec;
        private RateCounter _totalClientResponsesPerSec;
        private RateCounter _eventsProcessedPerSec;

        /// <summary>
        /// Plain values that the poll gauges read; they are written through Interlocked so 64-bit
        /// reads and writes never tear.
        /// </summary>
        private long _pollRequests;
        private long _pollLastUpdates;
        private long _pollLastRemoves;

        /// <summary>
        /// Latency histograms record microseconds and size histograms record bytes; all stay null
        /// until Initialize.
        /// </summary>
        private PublishedHistogram _getLatency;
        private PublishedHistogram _addLatency;
        private PublishedHistogram _updateLatency;
        private PublishedHistogram _deleteLatency;
        private PublishedHistogram _compressionLatency;
        private PublishedHistogram _decompressionLatency;
        private PublishedHistogram _encryptionLatency;
        private PublishedHistogram _decryptionLatency;
        private PublishedHistogram _serializationLatency;
        private PublishedHistogram _deserializationLatency;
        private PublishedHistogram _eventProcessingLatency;
        private PublishedHistogram _itemSize;
        private PublishedHistogram _compressedItemSize;
        private PublishedHistogram _addBulkLatency;
        private PublishedHistogram _getBulkLatency;
        private PublishedHistogram _updateBulkLatency;
        private PublishedHistogram _deleteBulkLatency;
        private PublishedHistogram _messagePublishLatency;

        /// <summary>
        /// Count of outstanding requests, raised and lowered by the request-queue methods and
        /// reported by a gauge.
        /// </summary>
        private long _requestQueueSize;

        /// <summary>
        /// Start stamps are per thread and static, so a Begin and its End must run on the same
        /// thread, and all collector instances on that thread share one stamp per operation. Zero
        /// means no sample is open.
        /// </summary>
        [ThreadStatic]
        private static long _getStartTimestamp;
        [ThreadStatic]
        private static long _addStartTimestamp;
        [ThreadStatic]
        private static long _updStartTimestamp;
        [ThreadStatic]
        private static long _delStartTimestamp;

        private const string EventsProcessedPerSecCounter = "Events Processed/sec";
        private const string SyncPollRequestsCounter = "# of Sync Poll Requests Additions/sec";
        /// <summary>
        /// Null means no filter has been applied and every counter publishes; otherwise it holds a
        /// case-insensitive set of perfmon names. The set is replaced whole and never changed in
        /// place, so readers can take a snapshot without locking.
        /// </summary>
        private volatile HashSet<string> _publishedCounters;

        string StatisticsCounter.InstanceName { get { return _instanceName; } set { _instanceName = value; } }

        Category StatisticsCounter.Category
        {
            get { return _category; }
            // Before Initialize the instrument fields are null, so this only stores the name set;
            // Initialize applies the stored category again once the instruments exist.
            set
            {
                _category = value;
                ApplyPublishFilter(value);
            }
        }

        bool StatisticsCounter.IsEnabled { get; set; }
        MetricsPublisher StatisticsCounter.StatsPublisher { get; set; }

        public OpenTelemetryClientStatsCollector(string instanceName)
        {
            _instanceName = instanceName;

            // The node tag combines host and process id: host "app01" with pid 4312 gives "app01 -
            // 4312". This keeps two client processes on one machine apart.
            string hostName = Dns.GetHostName();
            int processId = Process.GetCurrentProcess().Id;

            _metricTags = new TagList()
            {
                { "cache.instance", instanceName },
                { "node", $"{hostName} - {processId}" },
                { "metrics", "NCacheClient" }
            };
        }

        /// <summary>
        /// Running totals keyed by message counter name; each key becomes one tagged point of the
        /// message gauge.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _messageCounters = new ConcurrentDictionary<string, long>();

        private Category _category;
        private ClientMetricExporter _metricExporter;
        /// <summary>
        /// Set once the meter, instruments and provider exist; Dispose clears it so a later
        /// Initialize builds them again.
        /// </summary>
        private bool _initialized;
        private readonly object _initializeLock = new object();

        public void Initialize(Hashtable mapping)
        {
            Initialize(mapping, null, null);
        }

        public void Initialize(Hashtable mapping, string serverKey)
        {
            Initialize(mapping, serverKey, null);
        }

        /// <summary>
        /// Every call with a usable endpoint registers its server key on the shared exporter; only
        /// the first such call also creates the meter, instruments and provider. A call whose
        /// mapping yields no endpoint changes nothing, not even the logger.
        /// </summary>
        public void Initialize(Hashtable mapping, string serverKey, ILogger logger)
        {
            lock (_initializeLock)
            {
                if (!GetMetricsEndpoint(mapping, out Uri endpoint, out OtlpExportProtocol protocol))
                {
                    return;
                }

                // The exporter outlives single calls so that several servers can be registered on
                // it.
                if (_metricExporter == null)
                {
                    _metricExporter = new ClientMetricExporter();
                }

                if (logger != null)
                {
                    _metricExporter.Logger = logger;
                }

                _metricExporter.Register(serverKey, endpoint, protocol);

                if (!_initialized)
                {
                    _meter = new Meter("Alachisoft.NCache.OPTEL.ClientStats");

                    // Instruments must exist before the filter runs, because SetPublished skips
                    // null fields.
                    InitializeCounters();
                    InitializeHistograms();
                    InitializeGauges();

                    // A category set earlier through the interface wins. Otherwise the client
                    // category is read from monitoring configuration; if that also gives null, the
                    // filter stays unset and everything publishes.
                    ApplyPublishFilter(_category ?? ReadClientCategory());

                    // Collects and exports every 1000 ms, allowing up to 30000 ms for each export.
                    PeriodicExportingMetricReader metricReader = new PeriodicExportingMetricReader(_metricExporter, 1000, 30000);

                    // The provider listens only to the meter name created above, so instruments on
                    // other meters are not exported through it.
                    _meterProvider = Sdk.CreateMeterProviderBuilder()
                            .AddMeter("Alachisoft.NCache.OPTEL.ClientStats")
                            .SetResourceBuilder(OpenTelemetry.Resources.ResourceBuilder.CreateDefault()
                                .AddService("NCache", "NCacheClientProcess"))
                            .AddReader(metricReader)
                            .Build();

                    _initialized = true;
                }
            }
        }

        /// <summary>
        /// Forwards the loss of a server to the exporter; does nothing if no exporter was ever
        /// created.
        /// </summary>
        public void ServerLost(string serverKey)
        {
            lock (_initializeLock)
            {
                _metricExporter?.ServerLost(serverKey);
            }
        }

        private bool GetMetricsEndpoint(Hashtable mapping, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            // Reads the "metrics" and "metrics_protocol" entries as strings. A null mapping or a
            // missing entry passes null to the exporter's parser, and its result decides whether
            // Initialize goes on.
            return ClientMetricExporter.TryGetEndpoint(
                mapping != null ? mapping["metrics"]?.ToString() : null,
                mapping != null ? mapping["metrics_protocol"]?.ToString() : null,
                out endpoint,
                out protocol);
        }

        private static Category ReadClientCategory()
        {
            try
            {
                // Any failure while loading monitoring configuration becomes null, which
                // ApplyPublishFilter treats as no change.
                return new MonitoringConfigManager().GetCategory("NCache Client");
            }
            catch
            {
                return null;
            }
        }

        private bool IsPublished(string perfmonCounterName)
        {
            // The volatile field is copied to a local once, so the null check and the lookup see
            // the same set even if a filter is applied at the same time.
            HashSet<string> snapshot = _publishedCounters;
            return snapshot == null || snapshot.Contains(perfmonCounterName);
        }

        /// <summary>
        /// A non-null category always replaces the set. If the category itself is not published,
        /// the set stays empty and every instrument is muted. Names are trimmed and compared
        /// ignoring case, so a configured " fetches/sec" matches "Fetches/sec".
        /// </summary>
        private void ApplyPublishFilter(Category category)
        {
            if (category == null)
            {
                return;
            }

            HashSet<string> published = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (category.Publish && category.Counters != null)
            {
                foreach (Counter counter in category.Counters)
                {
                    if (counter != null && counter.Publish && !string.IsNullOrEmpty(counter.Name))
                    {
                        published.Add(counter.Name.Trim());
                    }
                }
            }
            _publishedCounters = published;

            // Published is pushed into each wrapper so recording threads check a bool instead of
            // the set; the gauges consult the set directly on each collection.
            SetPublished(_getPerSec, "Fetches/sec");
            SetPublished(_addPerSec, "Additions/sec");
            SetPublished(_updatePerSec, "Updates/sec");
            SetPublished(_deletePerSec, "Deletes/sec");
            SetPublished(_readOperationsPerSec, "Read Operations/sec");
            SetPublished(_writeOperationsPerSec, "Write Operations/sec");
            SetPublished(_clientRequestsPerSec, "Client Requests/sec");
            SetPublished(_clientResponsesPerSec, "Client Responses/sec");
            // The per-request and total request counters share one perfmon name, so they are
            // published or muted together; the same holds for responses.
            SetPublished(_totalClientRequestsPerSec, "Client Requests/sec");
            SetPublished(_totalClientResponsesPerSec, "Client Responses/sec");
            SetPublished(_compressionPerSec, "Compression/sec");
            SetPublished(_eventsTriggeredPerSec, "Events Triggered/sec");
            SetPublished(_eventsProcessedPerSec, EventsProcessedPerSecCounter);
            SetPublished(_messagePublishedPerSec, "Messages Published/sec");
            SetPublished(_messageDeliveredPerSec, "Messages Delivered/sec");

            SetPublished(_getLatency, "Average us/fetch");
            SetPublished(_addLatency, "Average us/add");
            SetPublished(_updateLatency, "Average us/insert");
            SetPublished(_deleteLatency, "Average us/remove");
            SetPublished(_getBulkLatency, "Average us/fetchbulk");
            SetPublished(_addBulkLatency, "Average us/addbulk");
            SetPublished(_updateBulkLatency, "Average us/insertbulk");
            SetPublished(_deleteBulkLatency, "Average us/removebulk");
            SetPublished(_compressionLatency, "Average us/compression");
            SetPublished(_decompressionLatency, "Average us/decompression");
            SetPublished(_encryptionLatency, "Average us/encryption");
            SetPublished(_decryptionLatency, "Average us/decryption");
            SetPublished(_serializationLatency, "Average us/serialization");
            SetPublished(_deserializationLatency, "Average us/deserialization");
            SetPublished(_eventProcessingLatency, "Average us/event");
            SetPublished(_itemSize, "Average Item Size");
            SetPublished(_compressedItemSize, "Average Compressed Item Size");
            SetPublished(_messagePublishLatency, "Average us/Published Messages");
        }

        private void SetPublished(RateCounter counter, string perfmonCounterName)
        {
            if (counter != null)
            {
                counter.Published = IsPublished(perfmonCounterName);
            }
        }

        private void SetPublished(PublishedHistogram histogram, string perfmonCounterName)
        {
            if (histogram != null)
            {
                histogram.Published = IsPublished(perfmonCounterName);
            }
        }

        /// <summary>
        /// Returning an empty sequence makes the gauge report no point for this collection, rather
        /// than a zero. Interlocked.Read keeps the 64-bit read whole on 32-bit processes.
        /// </summary>
        private IEnumerable<Measurement<long>> ObserveIfPublished(string perfmonCounterName, ref long value)
        {
            if (!IsPublished(perfmonCounterName))
            {
                return Array.Empty<Measurement<long>>();
            }
            return new[] { new Measurement<long>(Interlocked.Read(ref value), _metricTags) };
        }

        private void InitializeGauges()
        {
            _meter.CreateObservableGauge("ncache.client.request.queue.size",
                () => ObserveIfPublished("Request queue size", ref _requestQueueSize),
                unit: "requests",
                description: "Number of requests waiting for a response");

            // Each message counter name is filtered on its own and reported as a separate point.
            // Its tags are the shared tags plus counter_name, copied into a new list per point so
            // the shared list is untouched. Values are running totals, not deltas per interval.
            _meter.CreateObservableGauge("ncache.client.message.metrics", () =>
            {
                List<Measurement<long>> measurements = new List<Measurement<long>>();

                // ConcurrentDictionary enumeration does not throw while IncrementMessageCounter
                // writes; an update made during the collection may or may not appear.
                foreach (KeyValuePair<string, long> counter in _messageCounters)
                {
                    if (!IsPublished(counter.Key))
                    {
                        continue;
                    }

                    TagList tags = new TagList();

                    foreach (KeyValuePair<string, object> tag in _metricTags)
                    {
                        tags.Add(tag.Key, tag.Value);
                    }

                    tags.Add("counter_name", counter.Key);

                    measurements.Add(new Measurement<long>(counter.Value, tags));
                }

                return measurements;
            },
            unit: "count",
            description: "NCache client message counters");

            _meter.CreateObservableGauge("ncache.client.poll.requests",
                () => ObserveIfPublished(SyncPollRequestsCounter, ref _pollRequests),
                unit: "requests",
                description: "Number of sync poll requests");

            _meter.CreateObservableGauge("ncache.client.poll.last.updates",
                () => ObserveIfPublished("# of Last Sync Poll Updates", ref _pollLastUpdates),
                unit: "updates",
                description: "Number of updates from the last sync poll");

            _meter.CreateObservableGauge("ncache.client.poll.last.removes",
                () => ObserveIfPublished("# of Last Sync Poll Removes", ref _pollLastRemoves),
                unit: "removes",
                description: "Number of removes from the last sync poll");
        }

        /// <summary>
        /// Each call yields a monotonic total counter plus a per-second gauge; see
        /// CreateRateCounter.
        /// </summary>
        private void InitializeCounters()
        {
            _getPerSec = CreateRateCounter("ncache.client.get.count", "ncache.client.fetches_per_sec",
                "Fetches/sec", "ops", "Number of Get operations performed by the client");

            _addPerSec = CreateRateCounter("ncache.client.add.count", "ncache.client.additions_per_sec",
                "Additions/sec", "ops", "Number of Add operations performed by the client");

            _updatePerSec = CreateRateCounter("ncache.client.update.count", "ncache.client.updates_per_sec",
                "Updates/sec", "ops", "Number of Update operations performed by the client");

            _deletePerSec = CreateRateCounter("ncache.client.delete.count", "ncache.client.deletes_per_sec",
                "Deletes/sec", "ops", "Number of Delete operations performed by the client");

            _readOperationsPerSec = CreateRateCounter("ncache.client.read.operations.count", "ncache.client.read_operations_per_sec",
                "Read Operations/sec", "ops", "Number of read operations performed by the client");

            _writeOperationsPerSec = CreateRateCounter("ncache.client.write.operations.count", "ncache.client.write_operations_per_sec",
                "Write Operations/sec", "ops", "Number of write operations performed by the client");

            _clientRequestsPerSec = CreateRateCounter("ncache.client.requests.count", "ncache.client.requests_per_sec",
                "Client Requests/sec", "ops", "Number of requests sent by the client");

            _clientResponsesPerSec = CreateRateCounter("ncache.client.responses.count", "ncache.client.responses_per_sec",
                "Client Responses/sec", "ops", "Number of responses received by the client");

            _compressionPerSec = CreateRateCounter("ncache.client.compression.count", "ncache.client.compression_per_sec",
                "Compression/sec", "ops", "Number of compression operations");

            _eventsTriggeredPerSec = CreateRateCounter("ncache.client.events.triggered.count", "ncache.client.events_triggered_per_sec",
                "Events Triggered/sec", "events", "Number of events triggered and received by the client");

            _messagePublishedPerSec = CreateRateCounter("ncache.client.pubsub.published.count",
                "ncache.client.pubsub.messages_published_per_sec",
                "Messages Published/sec", "messages", "Number of messages published by the client");

            _messageDeliveredPerSec = CreateRateCounter("ncache.client.pubsub.delivered.count",
                "ncache.client.pubsub.messages_delivered_per_sec",
                "Messages Delivered/sec", "messages", "Number of messages delivered to the client");

            _totalClientRequestsPerSec = CreateRateCounter("ncache.client.requests.total.count",
                "ncache.client.total_requests_per_sec",
                "Client Requests/sec", "ops", "Total number of client requests");

            _totalClientResponsesPerSec = CreateRateCounter("ncache.client.responses.total.count",
                "ncache.client.total_responses_per_sec",
                "Client Responses/sec", "ops", "Total number of client responses");

            _eventsProcessedPerSec = CreateRateCounter("ncache.client.events.processed.count",
                "ncache.client.events_processed_per_sec",
                EventsProcessedPerSecCounter, "events", "Number of events processed by client");
        }

        /// <summary>
        /// The counter accumulates the running total that OpenTelemetry exports, and the gauge asks
        /// the RateCounter for the count seen in the previous whole second. The gauge's description
        /// is the perfmon name. It checks the filter itself at each collection, apart from
        /// RateCounter.Published.
        /// </summary>
        private RateCounter CreateRateCounter(string totalName, string perSecondName, string perfmonCounterName, string unit, string description)
        {
            RateCounter rateCounter = new RateCounter(_meter.CreateCounter<long>(totalName, unit, description));
            _meter.CreateObservableGauge(perSecondName,
                () => IsPublished(perfmonCounterName)
                    ? new[] { new Measurement<double>(rateCounter.LastSecondCount(), _metricTags) }
                    : Array.Empty<Measurement<double>>(),
                description: perfmonCounterName);
            return rateCounter;
        }

        private PublishedHistogram CreateHistogram(string name, string unit, string description)
        {
            return new PublishedHistogram(_meter.CreateHistogram<double>(name, unit, description));
        }

        private void InitializeHistograms()
        {
            _getLatency = CreateHistogram("ncache.client.get.latency", "us", "Get operation latency");
            _addLatency = CreateHistogram("ncache.client.add.latency", "us", "Add operation latency");
            _updateLatency = CreateHistogram("ncache.client.update.latency", "us", "Update operation latency");
            _deleteLatency = CreateHistogram("ncache.client.delete.latency", "us", "Delete operation latency");
            _compressionLatency = CreateHistogram("ncache.client.compression.latency", "us", "Compression latency");
            _decompressionLatency = CreateHistogram("ncache.client.decompression.latency", "us", "Decompression latency");
            _encryptionLatency = CreateHistogram("ncache.client.encryption.latency", "us", "Encryption latency");
            _decryptionLatency = CreateHistogram("ncache.client.decryption.latency", "us", "Decryption latency");
            _serializationLatency = CreateHistogram("ncache.client.serialization.latency", "us", "Serialization latency");
            _deserializationLatency = CreateHistogram("ncache.client.deserialization.latency", "us", "Deserialization latency");
            _eventProcessingLatency = CreateHistogram("ncache.client.event.processing.latency", "us", "Event processing latency");
            _itemSize = CreateHistogram("ncache.client.item.size", "bytes", "Size of items processed by client");
            _compressedItemSize = CreateHistogram("ncache.client.compressed.item.size", "bytes", "Compressed item size");
            _addBulkLatency = CreateHistogram("ncache.client.addbulk.latency", "us", "Add bulk operation latency");
            _getBulkLatency = CreateHistogram("ncache.client.getbulk.latency", "us", "Get bulk operation latency");
            _updateBulkLatency = CreateHistogram("ncache.client.updatebulk.latency", "us", "Update bulk operation latency");
            _deleteBulkLatency = CreateHistogram("ncache.client.deletebulk.latency", "us", "Delete bulk operation latency");
            _messagePublishLatency = CreateHistogram("ncache.client.pubsub.publish.latency", "us", "Message publish latency");
        }

        /// <summary>
        /// Each per-operation increment also feeds the combined read or write rate, so one update
        /// call with 5 adds 5 to both Updates/sec and Write Operations/sec.
        /// </summary>
        public void IncrementByUpdPerSecStats(long value)
        {
            _updatePerSec?.Add(value, _metricTags);
            _writeOperationsPerSec?.Add(value, _metricTags);
        }

        public void IncrementGetPerSecStats()
        {
            _getPerSec?.Add(1, _metricTags);
            _readOperationsPerSec?.Add(1, _metricTags);
        }

        public void IncrementByGetPerSecStats(long value)
        {
            _getPerSec?.Add(value, _metricTags);
            _readOperationsPerSec?.Add(value, _metricTags);
        }

        public void IncrementAddPerSecStats()
        {
            _addPerSec?.Add(1, _metricTags);
            _writeOperationsPerSec?.Add(1, _metricTags);
        }

        public void IncrementByAddPerSecStats(long value)
        {
            _addPerSec?.Add(value, _metricTags);
            _writeOperationsPerSec?.Add(value, _metricTags);
        }

        public void IncrementUpdPerSecStats()
        {
            _updatePerSec?.Add(1, _metricTags);
            _writeOperationsPerSec?.Add(1, _metricTags);
        }

        public void IncrementDelPerSecStats()
        {
            _deletePerSec?.Add(1, _metricTags);
            _writeOperationsPerSec?.Add(1, _metricTags);
        }

        public void IncrementByDelPerSecStats(long value)
        {
            _deletePerSec?.Add(value, _metricTags);
            _writeOperationsPerSec?.Add(value, _metricTags);
        }

        public void IncrementClientRequestsPerSecStats(long requests)
        {
            _clientRequestsPerSec?.Add(requests, _metricTags);
        }

        public void IncrementClientResponsesPerSecStats(long responses)
        {
            _clientResponsesPerSec?.Add(responses, _metricTags);
        }

        public void IncrementCompressionPerSec()
        {
            _compressionPerSec?.Add(1, _metricTags);
        }

        public void IncrementEventsTriggeredPerSeconds()
        {
            _eventsTriggeredPerSec?.Add(1, _metricTags);
        }

        public void IncrementMessagePublishedPerSec(long value = 1)
        {
            _messagePublishedPerSec?.Add(value, _metricTags);
        }

        public void IncrementMessageDeliverPerSec(long value)
        {
            _messageDeliveredPerSec?.Add(value, _metricTags);
        }

        /// <summary>
        /// Converts Stopwatch ticks to microseconds: with a Frequency of 10,000,000 ticks per
        /// second, 25,000 ticks become 2,500 us. Multiplying by a double first keeps fractions and
        /// cannot overflow a long.
        /// </summary>
        private static double TicksToMicroseconds(long ticks)
        {
            return ticks * 1000000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Despite the Msec name, the value is taken as Stopwatch ticks and recorded in
        /// microseconds, like the other single-argument latency samples.
        /// </summary>
        public void IncrementMsecPerGetSample(long value)
        {
            _getLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerAddSample(long value)
        {
            _addLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerUpdSample(long value)
        {
            _updateLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerDelSample(long value)
        {
            _deleteLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerCompression(long value)
        {
            _compressionLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerDecompression(long value)
        {
            _decompressionLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerEncryptionSample(long value)
        {
            _encryptionLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerDecryptionSample(long value)
        {
            _decryptionLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerSerialization(long value)
        {
            _serializationLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        public void IncrementMsecPerDeserialization(long value)
        {
            _deserializationLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        /// <summary>
        /// This runs even before Initialize, since the field is not an instrument; the gauge later
        /// reports whatever balance has built up.
        /// </summary>
        public void IncrementRequestQueueSizeStats()
        {
            Interlocked.Increment(ref _requestQueueSize);
        }

        public void DecrementRequestQueueSizeStats()
        {
            Interlocked.Decrement(ref _requestQueueSize);
        }

        /// <summary>
        /// Disposing the provider also shuts down its reader, which was handed the exporter. The
        /// exporter is therefore disposed directly only when no provider was ever built.
        /// </summary>
        public void Dispose()
        {
            lock (_initializeLock)
            {
                _meterProvider?.Dispose();
                if (_meterProvider == null)
                {
                    _metricExporter?.Dispose();
                }
                _meter?.Dispose();

                _meterProvider = null;
                _metricExporter = null;
                _meter = null;
                _initialized = false;
            }
        }

        /// <summary>
        /// In-process clients get the process id and port appended: "demo" in process 4312 on port
        /// 9800 becomes "demo - 4312:9800". Other clients keep the plain name.
        /// </summary>
        string StatisticsCounter.GetInstanceName(string instanceName, int port, bool inProc)
        {
            if (inProc)
                return instanceName + " - " + Process.GetCurrentProcess().Id + ":" + port;

            return instanceName;
        }

        void StatisticsCounter.InitializePerfCounters(bool inproc)
        {
        }

        void StatisticsCounter.IncrementTotalClientRequestsPerSecStats(long requests)
        {
            _totalClientRequestsPerSec?.Add(requests, _metricTags);
        }

        void StatisticsCounter.IncrementTotalClientResponsesPerSecStats(long responses)
        {
            _totalClientResponsesPerSec?.Add(responses, _metricTags);
        }

        void StatisticsCounter.IncrementAvgEventProcessingSample(long value)
        {
            _eventProcessingLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        void StatisticsCounter.IncrementEventsProcessedPerSec()
        {
            _eventsProcessedPerSec?.Add(1, _metricTags);
        }

        void StatisticsCounter.IncrementAvgCompressedItemSize(long value)
        {
            _compressedItemSize?.Record(value, _metricTags);
        }

        /// <summary>
        /// Records the mean size of the batch: 3000 bytes over 4 items records 750. A count of zero
        /// or less returns early instead of dividing by zero.
        /// </summary>
        void StatisticsCounter.IncrementAvgItemSize(long itemSize, long itemCount)
        {
            if (_itemSize == null || itemCount <= 0)
            {
                return;
            }
            double averageItemSize = (double)itemSize / itemCount;
            _itemSize.Record(averageItemSize, _metricTags);
        }

        void StatisticsCounter.MsecPerGetBeginSample()
        {
            _getStartTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Does nothing; get latency arrives through the Begin/End pair or the single-argument
        /// overload.
        /// </summary>
        void StatisticsCounter.IncrementMsecPerGetSample(long value, long baseValue)
        {
        }

        void StatisticsCounter.MsecPerGetEndSample()
        {
            // With no open sample, nothing is recorded. Clearing the stamp after recording means a
            // second End without a new Begin is ignored.
            if (_getStartTimestamp == 0)
            {
                return;
            }
            double micros = (Stopwatch.GetTimestamp() - _getStartTimestamp) * 1000000.0 / Stopwatch.Frequency;
            _getLatency?.Record(micros, _metricTags);
            _getStartTimestamp = 0;
        }

        void StatisticsCounter.MsecPerAddBeginSample()
        {
            _addStartTimestamp = Stopwatch.GetTimestamp();
        }

        void StatisticsCounter.IncrementMsecPerAddSample(long value, long baseValue)
        {
        }

        /// <summary>
        /// Same Begin/End protocol as get, on the add stamp and histogram.
        /// </summary>
        void StatisticsCounter.MsecPerAddEndSample()
        {
            if (_addStartTimestamp == 0)
            {
                return;
            }
            double micros = (Stopwatch.GetTimestamp() - _addStartTimestamp) * 1000000.0 / Stopwatch.Frequency;
            _addLatency?.Record(micros, _metricTags);
            _addStartTimestamp = 0;
        }

        void StatisticsCounter.MsecPerUpdBeginSample()
        {
            _updStartTimestamp = Stopwatch.GetTimestamp();
        }

        void StatisticsCounter.IncrementMsecPerUpdSample(long value, long baseValue)
        {
        }

        void StatisticsCounter.MsecPerUpdEndSample()
        {
            if (_updStartTimestamp == 0)
            {
                return;
            }
            double micros = (Stopwatch.GetTimestamp() - _updStartTimestamp) * 1000000.0 / Stopwatch.Frequency;
            _updateLatency?.Record(micros, _metricTags);
            _updStartTimestamp = 0;
        }

        void StatisticsCounter.MsecPerDelBeginSample()
        {
            _delStartTimestamp = Stopwatch.GetTimestamp();
        }

        void StatisticsCounter.IncrementMsecPerDelSample(long value, long baseValue)
        {
        }

        void StatisticsCounter.MsecPerDelEndSample()
        {
            if (_delStartTimestamp == 0)
            {
                return;
            }
            double micros = (Stopwatch.GetTimestamp() - _delStartTimestamp) * 1000000.0 / Stopwatch.Frequency;
            _deleteLatency?.Record(micros, _metricTags);
            _delStartTimestamp = 0;
        }

        void StatisticsCounter.IncrementMsecPerAddBulkSample(long value)
        {
            _addBulkLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        void StatisticsCounter.IncrementMsecPerGetBulkSample(long value)
        {
            _getBulkLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        void StatisticsCounter.IncrementMsecPerUpdBulkSample(long value)
        {
            _updateBulkLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        void StatisticsCounter.IncrementMsecPerDelBulkSample(long value)
        {
            _deleteBulkLatency?.Record(TicksToMicroseconds(value), _metricTags);
        }

        void StatisticsCounter.SetPollRequestsCount(long value)
        {
            // Set replaces the value outright, while IncrementPollRequestCount adds one to it.
            Interlocked.Exchange(ref _pollRequests, value);
        }

        void StatisticsCounter.IncrementPollRequestCount()
        {
            Interlocked.Increment(ref _pollRequests);
        }

        void StatisticsCounter.SetPollLastUpdates(long value)
        {
            Interlocked.Exchange(ref _pollLastUpdates, value);
        }

        void StatisticsCounter.SetPollLastRemoves(long value)
        {
            Interlocked.Exchange(ref _pollLastRemoves, value);
        }

        /// <summary>
        /// Records the mean publish time per message. 40,000 ticks at a Frequency of 10,000,000
        /// over 4 messages gives 4,000 us in all and 1,000 us per message. A count of zero or less
        /// records nothing.
        /// </summary>
        void StatisticsCounter.IncrementMsecPerMessagePublish(long value, long messageCount)
        {
            if (messageCount <= 0)
            {
                return;
            }
            double averageMicros = TicksToMicroseconds(value) / messageCount;
            _messagePublishLatency?.Record(averageMicros, _metricTags);
        }

        void StatisticsCounter.IncrementMessageCounter(string counterName, long value)
        {
            if (string.IsNullOrEmpty(counterName))
            {
                return;
            }

            // The first use of a name stores the value and later calls add to it. Keys here
            // compare case-sensitively, while the publish filter compares ignoring case.
            _messageCounters.AddOrUpdate(counterName, value, (key, oldValue) => oldValue + value);
        }

        void StatisticsCounter.StartPublishingCounters(string bindIp)
        {
        }

        void StatisticsCounter.RegisterOnMetricsPublisher()
        {
        }

        // Rate counter that reports the count accumulated during the previous second.
        private sealed class RateCounter
        {
            /// <summary>
            /// Monotonic total exported by OpenTelemetry; it receives every published add, whatever
            /// second it falls in.
            /// </summary>
            private readonly Counter<long> _total;
            /// <summary>
            /// _count holds the sum for the second numbered _second, and _previousCount with
            /// _previousSecond keep the bucket most recently rolled out. Both seconds start at -1,
            /// meaning no bucket yet.
            /// </summary>
            private long _count;
            private long _previousCount;
            private readonly object _rollLock = new object();
            private long _second = -1;
            private long _previousSecond = -1;

            // Read from every recording thread; gated (not synchronized) because it is only toggled
            // at category-load time, while counters get recorded continuously afterwards.
            public bool Published { get; set; } = true;

            public RateCounter(Counter<long> total)
            {
                _total = total;
            }

            /// <summary>
            /// Whole seconds since the Stopwatch origin; only differences between these values
            /// matter.
            /// </summary>
            private static long CurrentSecond()
            {
                return Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            }

            /// <summary>
            /// The total is always bumped first. If this add falls in a new second, the first
            /// thread to take the lock moves the old bucket into the previous slot and zeroes
            /// _count. The check is repeated inside the lock so racing threads roll only once.
            /// </summary>
            public void Add(long value, TagList tags)
            {
                if (!Published)
                {
                    return;
                }

                _total.Add(value, tags);

                long currentSecond = CurrentSecond();

                if (Volatile.Read(ref _second) != currentSecond)
                {
                    lock (_rollLock)
                    {
                        if (_second != currentSecond)
                        {
                            _previousSecond = _second;
                            _previousCount = Interlocked.Exchange(ref _count, 0);
                            Volatile.Write(ref _second, currentSecond);
                        }
                    }
                }

                // Added after any roll so the value lands in the bucket of the current second.
                Interlocked.Add(ref _count, value);
            }

            /// <summary>
            /// Returns the count of the second before now. If nothing was added yet this second,
            /// the open bucket belongs to the previous second, so 5 adds during second 100 read as
            /// 5 at second 101. If an add in 101 already rolled, the saved bucket is used when it
            /// is second 100. Any gap returns 0: at second 102 with no adds since 100, the rate is
            /// 0.
            /// </summary>
            public double LastSecondCount()
            {
                long currentSecond = CurrentSecond();
                lock (_rollLock)
                {
                    if (_second == currentSecond - 1)
                    {
                        return Interlocked.Read(ref _count);
                    }

                    if (_second == currentSecond && _previousSecond == currentSecond - 1)
                    {
                        return _previousCount;
                    }

                    return 0;
                }
            }
        }

        // Histogram that can be muted for counters that are excluded from category publishing.
        private sealed class PublishedHistogram
        {
            private readonly Histogram<double> _histogram;

            /// <summary>
            /// Set by ApplyPublishFilter; defaults to true so the histogram records until a filter
            /// says otherwise.
            /// </summary>
            public bool Published { get; set; } = true;

            public PublishedHistogram(Histogram<double> histogram)
            {
                _histogram = histogram;
            }

            /// <summary>
            /// A muted histogram drops the value without touching the underlying instrument.
            /// </summary>
            public void Record(double value, TagList tags)
            {
                if (Published)
                {
                    _histogram.Record(value, tags);
                }
            }
        }
    }
}
