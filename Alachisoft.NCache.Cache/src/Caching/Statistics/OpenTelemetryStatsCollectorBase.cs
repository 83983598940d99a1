/*
 * Abstract base for cache statistics collectors that report counters both to the monitoring
 * publisher and through a System.Diagnostics.Metrics Meter. Subclasses fill counters in
 * PopulateCounters and supply interval data through Data. The base builds counter metadata on
 * demand, rebuilding the counter ID map on every read of Metadata. Instruments are kept in a
 * protected dictionary as untyped objects keyed by string.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Caching.Statistics
{
	internal abstract class OpenTelemetryStatsCollectorBase : ICounterMonitorableEntity
    {
        protected string _instanceName;
         protected bool _populationSuccessful;

		protected Common.Logger.ILogger _ncacheLog;
        protected CacheRuntimeContext _cacheRuntimeContext;

		protected Common.Monitoring.CounterIDMap _counterIDMap;
        
        internal abstract void PopulateCounters();
        public abstract Common.Monitoring.IntervalCounterDataCollection Data { get; }
        public bool IsPORReplica { get; set; }

        public string InstanceName
        {
            get { return _instanceName; }
            set { this._instanceName = value; }
        }
        public Common.Monitoring.Publisher PublisherType
        {
            get{ return Common.Monitoring.Publisher.Cache;}
        }

        public Common.Monitoring.Category Category { get; set; }
        public Common.Monitoring.MetricsPublisher StatsPublisher { get; set; }
        public Common.Monitoring.MonitoringEntityType GetEntityType
        {
            get { return Common.Monitoring.MonitoringEntityType.Cache; }
        }

        public bool IsPrimary { get { return true; } }
        public bool MergeCounters { get { return true; } }
        /// <summary>
        /// Each read builds a new collection and, through GenerateIDMap, replaces _counterIDMap, so
        /// the map reflects only the most recently built metadata.
        /// </summary>
        public Common.Monitoring.CounterMetadataCollection Metadata { 
            get
            {
				Common.Monitoring.CounterMetadataCollection counterMetadataCollection = new Common.Monitoring.CounterMetadataCollection();
				GenerateIDMap(counterMetadataCollection);
                counterMetadataCollection.FromReplica = IsPORReplica;
                counterMetadataCollection.Category = this.PublisherType;
                // Version stays null when no StatsPublisher has been set.
                counterMetadataCollection.Version = StatsPublisher?.NCacheVersion;
                counterMetadataCollection.InstanceName = InstanceName;
                return counterMetadataCollection; 
            }
        }

		/// <summary>
		/// Always discards the previous map; IDs are assigned only when the collection and its
		/// Counters are non-null, otherwise the new map stays empty.
		/// </summary>
		private void GenerateIDMap(Common.Monitoring.CounterMetadataCollection counterMetadataCollection)
		{
            _counterIDMap = new Common.Monitoring.CounterIDMap();
			if (counterMetadataCollection != null && counterMetadataCollection.Counters != null)
			{
				_counterIDMap.AssignAndAddCounters(counterMetadataCollection.Counters);
			}
		}

        protected Dictionary<string, object> _otlpInstruments = new Dictionary<string, object>();

        protected Meter _meter;

        protected OpenTelemetryStatsCollectorBase(string instanceName, CacheRuntimeContext cacheRuntime)
        {
            this._instanceName = instanceName;
            _cacheRuntimeContext = cacheRuntime;

            // The meter name and version are fixed, so every collector instance creates its own
            // Meter under the same name.
            _meter = new Meter("Alachisoft.NCache.OPTEL.Stats", "1.0.0");
        }
    }
}
