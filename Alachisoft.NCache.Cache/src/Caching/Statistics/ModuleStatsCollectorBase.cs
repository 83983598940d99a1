/*
 * Holds the shared bases for cache counter collectors. CustomStatsCollectorBase keeps counters by
 * name and narrows them in PopulateCounters to those the Category publishes. It then serves them
 * to a MetricsPublisher as a monitorable entity: Metadata must be read before Data, since Data
 * maps names through the ids Metadata assigns. PerfStatsCollectorBase makes the same selection for
 * Windows PerformanceCounter objects but publishes nothing. PopulateCounters finds nothing until
 * _ncacheCounters and Category are filled, and RegisterAsMonitorableEntity does nothing until
 * _populationSuccessful is true, so those steps come first. PerfmonInterLocked wraps counter
 * updates so that a counter never created is skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>Counter definitions a collector publishes on Linux (the custom counters).</summary>
    internal interface ICustomCountersInstaller
    {
        /// <summary>
        /// Fully qualified because the file imports both System.Diagnostics and the custom counters
        /// namespace, and each declares a CounterCreationData; the Metadata getter reads this one
        /// when the process runs on Linux.
        /// </summary>
        Alachisoft.NCache.Common.Caching.Statistics.CustomCounters.CounterCreationData[] CounterData { get; set; }
    }

    /// <summary>Counter definitions a collector publishes on Windows (the performance counters).</summary>
    public interface IPerfInstaller
    {
        /// <summary>
        /// The Metadata getter reads this one on every platform other than Linux.
        /// </summary>
        System.Diagnostics.CounterCreationData[] CounterData { get; set; }
    }

    /// <summary>
    /// What the counter collectors of a component share: the instance, its published category, and
    /// the counters it registers by name. Once populated, the counters the category publishes are
    /// read by the metrics publisher as one monitorable entity.
    /// </summary>
    internal abstract class CustomStatsCollectorBase : ICounterMonitorableEntity
    {
        /// <summary>
        /// Counter name to counter; PopulateCounters looks up each of the category's counter names
        /// here, so a name missing from it is never published.
        /// </summary>
        protected readonly Dictionary<string, PerformanceCounterBase> _ncacheCounters = new Dictionary<string, PerformanceCounterBase>();
        /// <summary>
        /// The published subset, in the category's order; PopulateCounters adds to it and Data
        /// reads it, both under a lock on this list.
        /// </summary>
        private readonly List<PerformanceCounterBase> _availableCounters = new List<PerformanceCounterBase>();
        /// <summary>
        /// Passed to StatsMetricsUtil.Metadata and stamped on each data collection as its
        /// PublisherType.
        /// </summary>
        private readonly Publisher _publisher;
        /// <summary>
        /// Built anew on each read of Metadata; Data needs it to turn counter names into ids.
        /// </summary>
        private CounterIDMap _counterIDMap;
        /// <summary>
        /// RegisterAsMonitorableEntity does nothing while this is false, and these bases never set
        /// it.
        /// </summary>
        protected bool _populationSuccessful;

        /// <summary>
        /// Goes through the other constructor with port 0; a null context leaves NCacheLog null.
        /// </summary>
        protected CustomStatsCollectorBase(string instanceName, bool inProc, Publisher publisher, CacheRuntimeContext context)
            : this(instanceName, 0, inProc, publisher)
        {
            NCacheLog = context?.NCacheLog;
        }

        /// <summary>
        /// InstanceName is stored as passed, without the process id or port that GetInstanceName
        /// can add.
        /// </summary>
        protected CustomStatsCollectorBase(string instanceName, int port, bool inProc, Publisher publisher)
        {
            InstanceName = instanceName;
            _publisher = publisher;
        }

        public string InstanceName { get; set; }

        public bool IsPORReplica { get; set; }

        public MetricsPublisher StatsPublisher { get; set; }

        public Category Category { get; set; }

        public ILogger NCacheLog { get; set; }

        /// <summary>The counter instance of a cache: an in-process cache's carries the process id, a cache served on a port its port.</summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            // The in-process check comes first, so an in-process cache never gets a port suffix:
            // "demo" in process 4120 gives "demo - 4120".
            if (inProc)
                return instanceName + " - " + Process.GetCurrentProcess().Id;
            // Out of process, port 9800 gives "demo:9800"; a port of 0 or less leaves the name
            // bare.
            return port > 0 ? instanceName + ":" + port : instanceName;
        }

        internal abstract ICustomCountersInstaller GetCustomCountersInstaller();

        internal abstract IPerfInstaller GetPerfInstaller();

        /// <summary>Picks, of the registered counters, those the category publishes.</summary>
        protected void PopulateCounters()
        {
            // Without a category, or with publishing off, the available list stays as it was.
            if (Category == null || !Category.Publish)
                return;
            // Locked because Data enumerates the same list.
            lock (_availableCounters)
            {
                foreach (Counter counter in Category.Counters)
                {
                    PerformanceCounterBase available;
                    // A counter is kept only when the category marks it published and a counter of
                    // that name was registered; the Contains check lets PopulateCounters run again
                    // without adding a counter twice.
                    if (counter.Publish && _ncacheCounters.TryGetValue(counter.Name, out available) && !_availableCounters.Contains(available))
                        _availableCounters.Add(available);
                }
            }
        }

        protected void RegisterAsMonitorableEntity()
        {
            // If any of the four conditions fails, the collector stays unregistered and the call
            // can be made again later.
            if (Category != null && Category.Publish && _populationSuccessful && StatsPublisher != null)
                StatsPublisher.RegisterMonitorableEntity(this);
        }

        MonitoringEntityType IMonitorableEntity.GetEntityType
        {
            get { return MonitoringEntityType.Counter; }
        }

        CounterMetadataCollection ICounterMonitorableEntity.Metadata
        {
            get
            {
                // Definitions come from the Linux installer on Linux and from the Windows
                // installer elsewhere, so a derived collector must return a non-null installer for
                // the platform it runs on.
                CounterMetadataCollection metadata = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? StatsMetricsUtil.Metadata(GetCustomCountersInstaller().CounterData, _publisher, Category)
                    : StatsMetricsUtil.Metadata(GetPerfInstaller().CounterData, _publisher, Category);
                // Each read replaces the map, so the ids assigned here are the ones Data uses
                // until Metadata is read again.
                _counterIDMap = new CounterIDMap();
                _counterIDMap.AssignAndAddCounters(metadata.Counters);
                metadata.FromReplica = IsPORReplica;
                metadata.InstanceName = InstanceName;
                return metadata;
            }
        }

        IntervalCounterDataCollection ICounterMonitorableEntity.Data
        {
            get
            {
                // Only counters on the available list are reported, each keyed by the id the map
                // gave its name.
                Dictionary<short, double> values = new Dictionary<short, double>();
                lock (_availableCounters)
                {
                    foreach (PerformanceCounterBase counter in _availableCounters)
                    {
                        // Reads _counterIDMap, so Metadata must have been read at least once
                        // before Data.
                        short id = _counterIDMap.GetCounerID(counter.Name);
                        if (id != -10)
                            values[id] = counter.Value;
                    }
                }
                // The timestamp is taken in UTC at the moment Data is read, not when the counters
                // changed.
                return new IntervalCounterDataCollection { Values = values, Timestamp = DateTime.UtcNow, FromReplica = IsPORReplica, PublisherType = _publisher, InstanceName = InstanceName };
            }
        }
    }

    /// <summary>
    /// What the Windows performance counter collectors share: the instance, its category, and the
    /// counters registered by name. Windows counters do not exist on Linux; there the collectors
    /// populate nothing.
    /// </summary>
    public abstract class PerfStatsCollectorBase
    {
        /// <summary>
        /// Same roles as the matching fields of CustomStatsCollectorBase, holding Windows
        /// PerformanceCounter objects.
        /// </summary>
        protected readonly Dictionary<string, PerformanceCounter> _ncacheCounters = new Dictionary<string, PerformanceCounter>();
        private readonly List<PerformanceCounter> _availableCounters = new List<PerformanceCounter>();
        protected bool _populationSuccessful;

        protected PerfStatsCollectorBase(string instanceName, bool inProc)
        {
            InstanceName = instanceName;
        }

        protected PerfStatsCollectorBase(string instanceName, int port, bool inProc)
            : this(instanceName, inProc)
        {
        }

        public string InstanceName { get; set; }

        public bool IsPORReplica { get; set; }

        public MetricsPublisher StatsPublisher { get; set; }

        public Category Category { get; set; }

        public ILogger NCacheLog { get; set; }

        /// <summary>Whether this process may write the machine's performance counters.</summary>
        public bool UserHasAccessRights
        {
            get
            {
                // Each read probes again, with nothing cached; any exception, such as on a
                // platform without performance counters, reads as false.
                try { return PerformanceCounterCategory.Exists("Processor"); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Same naming rules as CustomStatsCollectorBase.GetInstanceName.
        /// </summary>
        public string GetInstanceName(string instanceName, int port, bool inProc)
        {
            if (inProc)
                return instanceName + " - " + Process.GetCurrentProcess().Id;
            return port > 0 ? instanceName + ":" + port : instanceName;
        }

        internal abstract ICustomCountersInstaller GetCustomCountersInstaller();

        internal abstract IPerfInstaller GetPerfInstaller();

        /// <summary>Keeps, of the registered counters, those the category publishes.</summary>
        protected void PopulateCounters()
        {
            // Same selection as CustomStatsCollectorBase.PopulateCounters, without a lock on the
            // list.
            if (Category == null || !Category.Publish)
                return;
            foreach (Counter counter in Category.Counters)
            {
                PerformanceCounter available;
                if (counter.Publish && _ncacheCounters.TryGetValue(counter.Name, out available) && !_availableCounters.Contains(available))
                    _availableCounters.Add(available);
            }
        }
    }

    /// <summary>Counter updates that tolerate a counter never created (module not configured).</summary>
    internal static class PerfmonInterLocked
    {
        /// <summary>
        /// Each helper does nothing when the counter was never created, so callers need no null
        /// check.
        /// </summary>
        public static void Exchange(ref PerformanceCounterBase counter, long value)
        {
            if (counter != null) counter.Value = value;
        }

        public static void Increment(ref PerformanceCounterBase counter)
        {
            if (counter != null) counter.Increment();
        }

        public static void IncrementBy(ref PerformanceCounterBase counter, long value)
        {
            if (counter != null) counter.IncrementBy(value);
        }

        public static void BeginSample(ref PerformanceCounterBase counter, ref UsageStats usage)
        {
            // Both the counter and the usage must exist; EndSample checks the same pair, so a
            // skipped begin means a skipped end.
            if (counter != null && usage != null) usage.BeginSample();
        }

        /// <summary>Adds the sample's milliseconds to the average.</summary>
        public static void EndSample(ref PerformanceCounterBase counter, ref UsageStats usage)
        {
            if (counter == null || usage == null) return;
            usage.EndSample();
            // Current is scaled by 1000 / Stopwatch.Frequency, which turns Stopwatch ticks into
            // milliseconds: at a frequency of 10,000,000, a Current of 25,000 adds 2.5.
            counter.IncrementBy(usage.Current * 1000.0 / Stopwatch.Frequency);
        }
    }
}
