/*
 * Wraps an optional inner StatsCounter and forwards each call to it, while also recording the same
 * bridge statistics into OpenTelemetry instruments that an OTLP exporter pushes out every second.
 * Per-second counts and latency go straight into counters and a histogram. Totals, queue and cache
 * figures are held in long fields updated with Interlocked, and observable gauges read them at
 * export time. Nothing is exported until InitializePerfCounters builds the meter and provider
 * under a lock; a Category filter then decides which instruments stay live. Dispose tears the
 * pipeline down for good and disposes the inner counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net;
using System.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using StatsCounter = Alachisoft.NCache.Bridging.Statistics.StatsCounter;

namespace Alachisoft.NCache.Bridging.Statistics
{
    public partial class OpenTelemetryStatsCollector : StatsCounter, IDisposable
    {
        /// <summary>
        /// The same constant creates the Meter and subscribes the MeterProvider to it, so the
        /// provider only collects this meter's instruments.
        /// </summary>
        private const string MeterName = "Alachisoft.NCache.OPTEL.BridgeStats";
        /// <summary>
        /// Bucket upper bounds in microseconds, applied by the view to instruments whose names
        /// match "ncache.bridge_service.*latency". A 300 us sample falls in the (250, 500] bucket,
        /// and anything above 1,000,000 goes to the overflow bucket.
        /// </summary>
        private static readonly double[] LatencyBucketBoundariesUs =
        {
            0, 50, 100, 250, 500, 750, 1_000, 2_500, 5_000, 7_500,
            10_000, 25_000, 50_000, 100_000, 250_000, 500_000, 1_000_000
        };

        /// <summary>
        /// May be null. In that case this collector answers GetCounterValue from its own fields and
        /// reports UserHasAccessRights as true.
        /// </summary>
        private readonly StatsCounter _inner;
        /// <summary>
        /// Serializes initialization against Dispose so a pipeline is never built after disposal or
        /// torn down halfway through a build.
        /// </summary>
        private readonly object _initializeLock = new object();
        /// <summary>
        /// Only fed when the latency histogram exists, so its average stays 0 while the collector
        /// is uninitialized or that counter is filtered out.
        /// </summary>
        private readonly AverageLatencyWindow _avgPerBridgeOperation = new AverageLatencyWindow();

        private string _instanceName;
        /// <summary>
        /// Attached to every measurement. Gauge callbacks read this field on each export, so a
        /// rename reaches them without re-registering anything.
        /// </summary>
        private TagList _metricTags;
        private Meter _meter;
        private MeterProvider _meterProvider;
        private bool _initialized;
        private bool _disposed;

        // Names of the counters currently allowed to publish.
        private volatile HashSet<string> _publishedCounters;
        /// <summary>
        /// Stored even before initialization so InitializePerfCounters can apply it as the first
        /// filter.
        /// </summary>
        private Category _category;

        /// <summary>
        /// These instrument fields are null before initialization, after a filter drops them and
        /// after release. Every recording site uses ?. so a null field simply skips recording.
        /// </summary>
        private Counter<long> _operationsReceivedPerSec;
        private Counter<long> _operationsSentPerSec;
        private Counter<long> _stateTransferPerSec;
        private Histogram<double> _bridgeOperationLatency;
        /// <summary>
        /// One start time shared by the whole collector, and a second Begin before End overwrites
        /// it. Zero means Begin has never run, which GetElapsedMicroseconds turns into 0 us
        /// elapsed.
        /// </summary>
        private long _bridgeOperationStartTimestamp;

        /// <summary>
        /// Snapshot values read by the gauge callbacks and by GetCounterValue. They are written and
        /// read only through Interlocked so 64-bit values are never torn.
        /// </summary>
        private long _totalOperationsReceived;
        private long _totalOperationsSent;
        private long _queueCount;
        private long _replicatorVirtualQueueCount;
        private long _replicatorVirtualQueueSize;
        private long _bridgeCacheSize;
        private long _bridgeCacheCount;

        private MetricsPublisher _statsPublisher;
        private Publisher _publishingCategory;

        /// <summary>
        /// The instance name comes from the inner counter, and it is null when inner is null.
        /// </summary>
        public OpenTelemetryStatsCollector(StatsCounter inner)
            : this(inner, inner != null ? inner.InstanceName : null, ReadConfiguration())
        {
        }

        public OpenTelemetryStatsCollector(string instanceName)
            : this(null, instanceName, ReadConfiguration())
        {
        }

        /// <summary>
        /// Only stores state; no meter exists until InitializePerfCounters. The node tag joins host
        /// name and process id, so two bridge processes on one host report as separate series.
        /// </summary>
        public OpenTelemetryStatsCollector(StatsCounter inner, string instanceName, OpenTelemetryConfig config)
        {
            _inner = inner;
            _instanceName = instanceName;
            _metricTags = new TagList
            {
                { "bridge.instance", instanceName },
                { "node", $"{Dns.GetHostName()} - {Process.GetCurrentProcess().Id}" }
            };
            Configuration = config;
        }

        public OpenTelemetryConfig Configuration { get; private set; }

        /// <summary>
        /// False when the configuration could not be read, because ReadConfiguration then returns
        /// null.
        /// </summary>
        public bool IsEnabled => Configuration != null && Configuration.Enabled;

        // Reads the node-local otel.ncconf; if it cannot be read, the OpenTelemetry counters stay disabled.
        private static OpenTelemetryConfig ReadConfiguration()
        {
            try
            {
                return OpenTelemetryConfigManager.Configuration;
            }
            catch (Exception exception)
            {
                AppUtil.LogEvent("NCache Bridge", "Could not read otel.ncconf, OpenTelemetry counters are disabled for the bridge. " + exception, System.Diagnostics.EventLogEntryType.Warning, 2, 1017, true);
                return null;
            }
        }

        public string InstanceName
        {
            get => _instanceName;
            // Rebuilds the tag list with the new name. Counter and histogram calls use the new
            // tags from their next recording on.
            set
            {
                if (_inner != null)
                    _inner.InstanceName = value;

                _instanceName = value;
                _metricTags = new TagList
                {
                    { "bridge.instance", value },
                    { "node", $"{Dns.GetHostName()} - {Process.GetCurrentProcess().Id}" }
                };
            }
        }

        /// <summary>
        /// Without an inner counter there is no rights check, so this is always true.
        /// </summary>
        public bool UserHasAccessRights => _inner == null || _inner.UserHasAccessRights;

        public MetricsPublisher StatsPublisher
        {
            // Prefers the inner counter's value. The setter writes both, so they only differ if
            // the inner value is changed directly.
            get => _inner != null ? _inner.StatsPublisher : _statsPublisher;
            set
            {
                if (_inner != null)
                    _inner.StatsPublisher = value;

                _statsPublisher = value;
            }
        }

        public Publisher PublishingCategory
        {
            get => _inner != null ? _inner.PublishingCategory : _publishingCategory;
            set
            {
                if (_inner != null)
                    _inner.PublishingCategory = value;

                _publishingCategory = value;
            }
        }

        // Setting the category re-applies the publish filter once the counters are initialized.
        public Category Category
        {
            get => _category;
            set
            {
                if (_inner != null)
                    _inner.Category = value;

                _category = value;
                // Before initialization the value is only stored. Because the filter only ever
                // nulls instrument fields, a counter dropped by an earlier category is not
                // recreated when a later category publishes it again.
                if (_initialized)
                    ApplyPublishFilter(value);
            }
        }

        // One Meter/MeterProvider per collector; repeated calls after initialization are no-ops.
        public void InitializePerfCounters()
        {
            // The inner counter is initialized even when OpenTelemetry is disabled.
            _inner?.InitializePerfCounters();

            if (!IsEnabled)
                return;

            lock (_initializeLock)
            {
                // The _disposed check keeps a late call from rebuilding a pipeline after Dispose.
                if (_initialized || _disposed)
                    return;

                // A false result returns without setting _initialized, so a later call tries
                // again.
                if (!GetOtlpConfiguration(Configuration, out Uri endpoint, out OtlpExportProtocol protocol))
                    return;

                try
                {
                    _meter = new Meter(MeterName);
                    InitializeCounters();
                    InitializeHistograms();
                    InitializeGauges();
                    // Must run after the instruments are created, since it nulls the fields those
                    // methods just set.
                    ApplyPublishFilter(_category);

                    // The provider is built last. A failure here still leaves the instruments
                    // assigned, which ReleasePipeline then clears.
                    _meterProvider = Sdk.CreateMeterProviderBuilder()
                        .AddMeter(MeterName)
                        .AddView(
                            "ncache.bridge_service.*latency",
                            new ExplicitBucketHistogramConfiguration
                            {
                                Boundaries = LatencyBucketBoundariesUs
                            })
                        .SetResourceBuilder(ResourceBuilder.CreateDefault().AddService("NCache", "NCacheBridgeProcess"))
                        .AddOtlpExporter((exporterOptions, metricReaderOptions) =>
                        {
                            exporterOptions.Endpoint = endpoint;
                            exporterOptions.Protocol = protocol;
                            metricReaderOptions.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = 1_000;
                        })
                        .Build();

                    // Set only once Build succeeds, so a failed attempt can be retried.
                    _initialized = true;
                }
                catch (Exception)
                {
                    // Clears any instruments and meter created before the failure and resets
                    // _initialized.
                    ReleasePipeline();
                    // Do not propagate: a broken telemetry endpoint must not prevent the bridge from starting.
                }
            }
        }

        private void InitializeCounters()
        {
            // These are monotonic sums. The per-second figure in each description has to be
            // derived from successive exported values.
            _operationsReceivedPerSec = _meter.CreateCounter<long>(
                "ncache.bridge_service.operations.received.count",
                unit: "ops",
                description: "Operations Received/sec");

            _operationsSentPerSec = _meter.CreateCounter<long>(
                "ncache.bridge_service.operations.sent.count",
                unit: "ops",
                description: "Operations Sent/sec");

            _stateTransferPerSec = _meter.CreateCounter<long>(
                "ncache.bridge_service.statetxfr.count",
                unit: "ops",
                description: "State Transfer/sec");
        }

        private void InitializeHistograms()
        {
            // Records microseconds. Its name ends in "latency", so the bucket view applies to it.
            _bridgeOperationLatency = _meter.CreateHistogram<double>(
                "ncache.bridge_service.operation.latency",
                unit: "us",
                description: "Average us/Bridge Operation");
        }

        private void InitializeGauges()
        {
            // Gauges are never nulled by the filter. Instead each callback checks IsPublished at
            // export time and returns no measurement when the counter is excluded.
            CreateGauge(
                "ncache.bridge_service.operations.received.total",
                "Operations Received",
                () => Interlocked.Read(ref _totalOperationsReceived),
                "ops");

            CreateGauge(
                "ncache.bridge_service.operations.sent.total",
                "Operations Sent",
                () => Interlocked.Read(ref _totalOperationsSent),
                "ops");

            CreateGauge(
                "ncache.bridge_service.queue.count",
                "Queue Count",
                () => Interlocked.Read(ref _queueCount));

            CreateGauge(
                "ncache.bridge_service.replicator.queue.count",
                "Replicator Queue Count",
                () => Interlocked.Read(ref _replicatorVirtualQueueCount));

            CreateGauge(
                "ncache.bridge_service.replicator.queue.size",
                "Replicator Queue Size",
                () => Interlocked.Read(ref _replicatorVirtualQueueSize),
                "bytes");

            CreateGauge(
                "ncache.bridge_service.cache.count",
                "Bridge Cache Count",
                () => Interlocked.Read(ref _bridgeCacheCount));

            CreateGauge(
                "ncache.bridge_service.cache.size",
                "Bridge Cache Size",
                () => Interlocked.Read(ref _bridgeCacheSize),
                "bytes");

            // Reports the average of the last complete second from the latency window rather than
            // a histogram bucket.
            _meter.CreateObservableGauge<double>(
                "ncache.bridge_service.average_us_per_bridge_operation",
                () => IsPublished("Average us/Bridge Operation")
                    ? new[] { new Measurement<double>(_avgPerBridgeOperation.LastSecondAverage(), _metricTags) }
                    : Array.Empty<Measurement<double>>(),
                unit: "us",
                description: "Average us/Bridge Operation");
        }

        /// <summary>
        /// A null unit registers the gauge with no unit.
        /// </summary>
        private void CreateGauge(
            string name,
            string perfmonCounterName,
            Func<long> readValue,
            string unit = null)
        {
            // The perfmon counter name serves as the gauge description and as the publish-filter key.
            _meter.CreateObservableGauge<long>(
                name,
                () => IsPublished(perfmonCounterName)
                    ? new[] { new Measurement<long>(readValue(), _metricTags) }
                    : Array.Empty<Measurement<long>>(),
                unit,
                perfmonCounterName);
        }

        /// <summary>
        /// A null set means no filter has been applied yet, so everything publishes. The volatile
        /// field is read once into a local so the check uses one consistent set while
        /// ApplyPublishFilter swaps it.
        /// </summary>
        private bool IsPublished(string perfmonCounterName)
        {
            HashSet<string> publishedCounters = _publishedCounters;
            return publishedCounters == null || publishedCounters.Contains(perfmonCounterName);
        }

        /// <summary>
        /// A null category leaves the current filter in place. If the category does not publish or
        /// has no counters, the set is empty: all four instruments are nulled and every gauge emits
        /// nothing. Names are trimmed and compared case-insensitively, so " queue count " matches
        /// "Queue Count".
        /// </summary>
        private void ApplyPublishFilter(Category category)
        {
            if (category == null)
                return;

            HashSet<string> publishedCounters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (category.Publish && category.Counters != null)
            {
                foreach (Counter counter in category.Counters)
                {
                    if (counter != null && counter.Publish && !string.IsNullOrEmpty(counter.Name))
                        publishedCounters.Add(counter.Name.Trim());
                }
            }

            _publishedCounters = publishedCounters;

            // Disable instruments outright so the hot path does not record at all.
            if (!IsPublished("Operations Received/sec"))
                _operationsReceivedPerSec = null;

            if (!IsPublished("Operations Sent/sec"))
                _operationsSentPerSec = null;

            if (!IsPublished("State Transfer/sec"))
                _stateTransferPerSec = null;

            if (!IsPublished("Average us/Bridge Operation"))
                _bridgeOperationLatency = null;
        }

        /// <summary>
        /// Moves both the per-second counter and the running total. The long overload below moves
        /// only the per-second counter, so the caller's choice of overload decides whether the
        /// total changes.
        /// </summary>
        public void IncrementOpeationsSentPerSecStats()
        {
            _inner?.IncrementOpeationsSentPerSecStats();
            _operationsSentPerSec?.Add(1, _metricTags);
            Interlocked.Increment(ref _totalOperationsSent);
        }

        public void IncrementOperationsRecievedPerSecStats()
        {
            _inner?.IncrementOperationsRecievedPerSecStats();
            _operationsReceivedPerSec?.Add(1, _metricTags);
            Interlocked.Increment(ref _totalOperationsReceived);
        }

        /// <summary>
        /// Moves only the running total, not the per-second counter.
        /// </summary>
        public void IncrementTotalOperationsSent(long sendOperation)
        {
            _inner?.IncrementTotalOperationsSent(sendOperation);
            Interlocked.Add(ref _totalOperationsSent, sendOperation);
        }

        public void IncrementTotalOperationsSent()
        {
            _inner?.IncrementTotalOperationsSent();
            Interlocked.Increment(ref _totalOperationsSent);
        }

        public void IncrementOpeationsSentPerSecStats(long sentOperations)
        {
            _inner?.IncrementOpeationsSentPerSecStats(sentOperations);
            _operationsSentPerSec?.Add(sentOperations, _metricTags);
        }

        public void IncrementTotalOperationsRecieved()
        {
            _inner?.IncrementTotalOperationsRecieved();
            Interlocked.Increment(ref _totalOperationsReceived);
        }

        /// <summary>
        /// The Update methods replace the stored value instead of adding to it, because these are
        /// current-level readings.
        /// </summary>
        public void UpdateQueueCountStats(long count)
        {
            _inner?.UpdateQueueCountStats(count);
            Interlocked.Exchange(ref _queueCount, count);
        }

        public void UpdateReplicatorVirtualQueueCountStats(long count)
        {
            _inner?.UpdateReplicatorVirtualQueueCountStats(count);
            Interlocked.Exchange(ref _replicatorVirtualQueueCount, count);
        }

        public void UpdateReplicatorVirtualQueueSize(long size)
        {
            _inner?.UpdateReplicatorVirtualQueueSize(size);
            Interlocked.Exchange(ref _replicatorVirtualQueueSize, size);
        }

        public void IncrementStateTxfrPerSecStats()
        {
            _inner?.IncrementStateTxfrPerSecStats();
            _stateTransferPerSec?.Add(1, _metricTags);
        }

        /// <summary>
        /// Only forwards, because an OpenTelemetry counter cannot be reset.
        /// </summary>
        public void StateTxfrCounterClear()
        {
            _inner?.StateTxfrCounterClear();
        }

        public void MsecPerBridgeOpBeginSample()
        {
            _inner?.MsecPerBridgeOpBeginSample();
            _bridgeOperationStartTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Records the average per operation for the batch. For example, 2,000 us elapsed with a
        /// count of 4 records 500 us once. A count of 0 or less is treated as 1. The start
        /// timestamp is not cleared, so an End without a new Begin measures from the old start.
        /// </summary>
        public void MsecPerBridgeOpEndSample(int bridgeOperationsCount = 1)
        {
            _inner?.MsecPerBridgeOpEndSample(bridgeOperationsCount);

            var histogram = _bridgeOperationLatency;
            if (histogram == null)
                return;

            double averageOperationMicroseconds =
                GetElapsedMicroseconds(_bridgeOperationStartTimestamp) / Math.Max(1, bridgeOperationsCount);

            histogram.Record(averageOperationMicroseconds, _metricTags);
            _avgPerBridgeOperation.Record(averageOperationMicroseconds);
        }

        public void UpdateBridgeSize(long size)
        {
            _inner?.UpdateBridgeSize(size);
            Interlocked.Exchange(ref _bridgeCacheSize, size);
        }

        public void UpdateBridgeCacheCount(long count)
        {
            _inner?.UpdateBridgeCacheCount(count);
            Interlocked.Exchange(ref _bridgeCacheCount, count);
        }

        /// <summary>
        /// With an inner counter everything is delegated. Otherwise per-second names such as
        /// "Operations Sent/sec" are not tracked locally and fall to the default, returning -10
        /// like any unknown name.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            if (_inner != null)
                return _inner.GetCounterValue(counterName);

            switch (counterName)
            {
                case "Operations Received":
                    return Interlocked.Read(ref _totalOperationsReceived);
                case "Operations Sent":
                    return Interlocked.Read(ref _totalOperationsSent);
                case "Queue Count":
                    return Interlocked.Read(ref _queueCount);
                case "Replicator Queue Count":
                    return Interlocked.Read(ref _replicatorVirtualQueueCount);
                case "Replicator Queue Size":
                    return Interlocked.Read(ref _replicatorVirtualQueueSize);
                case "Bridge Cache Size":
                    return Interlocked.Read(ref _bridgeCacheSize);
                case "Bridge Cache Count":
                    return Interlocked.Read(ref _bridgeCacheCount);
                case "Average us/Bridge Operation":
                    return _avgPerBridgeOperation.LastSecondAverage();
                default:
                    return -10;
            }
        }

        /// <summary>
        /// Converts Stopwatch ticks to microseconds. With a Frequency of 10,000,000 and a
        /// 25,000-tick difference the result is 2,500 us.
        /// </summary>
        private static double GetElapsedMicroseconds(long startTimestamp)
        {
            if (startTimestamp == 0)
                return 0;

            return (Stopwatch.GetTimestamp() - startTimestamp) * 1_000_000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Whole seconds on the Stopwatch clock, used as bucket keys by the latency window.
        /// </summary>
        private static long CurrentSecond() => Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        // Per-second average of bridge operation latency.
        private sealed class AverageLatencyWindow
        {
            private readonly object _lock = new object();
            private long _second = -1;
            private double _sum;
            private long _count;
            private long _previousSecond = -1;
            private double _previousSum;
            private long _previousCount;

            /// <summary>
            /// On the first record of a new second, the current bucket moves to "previous" even
            /// when seconds were skipped. In that case the previous bucket may not be the second
            /// just before now when it is read.
            /// </summary>
            public void Record(double microseconds)
            {
                long now = CurrentSecond();
                lock (_lock)
                {
                    if (now != _second)
                    {
                        _previousSecond = _second;
                        _previousSum = _sum;
                        _previousCount = _count;
                        _second = now;
                        _sum = 0;
                        _count = 0;
                    }

                    _sum += microseconds;
                    _count++;
                }
            }

            /// <summary>
            /// Reports the average for exactly the second before now. Suppose records arrive in
            /// second 100 and the read happens at 101: if nothing was recorded yet in 101, the
            /// current bucket holds 100. If 101 already has records, the previous bucket holds 100.
            /// If the last record was in second 98, the result is 0.
            /// </summary>
            public double LastSecondAverage()
            {
                long now = CurrentSecond();
                lock (_lock)
                {
                    if (_second == now - 1 && _count > 0)
                        return _sum / _count;

                    // The current second is still being filled; report the previous, complete second.
                    if (_previousSecond == now - 1 && _previousCount > 0)
                        return _previousSum / _previousCount;

                    return 0;
                }
            }
        }

        /// <summary>
        /// The _disposed flag, set under the same lock as initialization, makes the pipeline
        /// release run once and blocks any later InitializePerfCounters.
        /// </summary>
        public void Dispose()
        {
            lock (_initializeLock)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    ReleasePipeline();
                }
            }

            _inner?.Dispose();
        }

        /// <summary>
        /// Both callers hold _initializeLock. Dispose exceptions are swallowed so the remaining
        /// cleanup and the reset of _initialized always run.
        /// </summary>
        private void ReleasePipeline()
        {
            // Stop the hot path from recording into instruments that are about to be disposed.
            _operationsReceivedPerSec = null;
            _operationsSentPerSec = null;
            _stateTransferPerSec = null;
            _bridgeOperationLatency = null;

            try
            {
                _meter?.Dispose();
            }
            catch (Exception)
            {
            }

            try
            {
                _meterProvider?.Dispose();
            }
            catch (Exception)
            {
            }

            _meter = null;
            _meterProvider = null;
            _initialized = false;
        }
    }
}
