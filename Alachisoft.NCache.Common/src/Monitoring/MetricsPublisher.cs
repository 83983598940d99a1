/*
 * Reads a component's counters on a timer and sends them to the metric server. It runs in one of
 * two modes, chosen by which constructor ran. The first mode maps counter names to ids, keeps each
 * snapshot and the counter metadata locally under SessionId, and sends to the server only when one
 * is given. The second mode sends each registered counter set's data through a transporter created
 * on every call. Initialize publishes the metadata before starting the timer, and a resend answer
 * from the server publishes it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Publishes a component's counter data to the metric server; statistics collectors hold the one they report to.
    /// Each interval it reads the counters, keeps them in <see cref="MetricsSnapshotStore"/> and, when
    /// there is a metric server, sends them there; the metadata goes first, and again whenever the
    /// server asks for it.
    /// </summary>
    public class MetricsPublisher : IDisposable
    {
        private readonly IMetricServer _server;
        private readonly Func<CacheMetaData> _cacheMetadata;
        private readonly CounterMetadataCollection _counterMetadata;
        private readonly Func<IDictionary<string, double>> _counterValues;
        /// <summary>
        /// Built from the same list that PublishMetadata stores in MetricsMetadataStore. Both
        /// number names in list order starting at 0, so an id written here names the same counter
        /// there.
        /// </summary>
        private readonly CounterIDMap _ids = new CounterIDMap();
        private readonly TimeSpan _interval;
        private Timer _timer;

        /// <param name="server">The metric server, or null to keep the snapshots only.</param>
        /// <param name="counterValues">The counters' values by name, read once each interval.</param>
        public MetricsPublisher(IMetricServer server, Func<CacheMetaData> cacheMetadata, CounterMetadataCollection counterMetadata, Func<IDictionary<string, double>> counterValues, TimeSpan interval)
        {
            _server = server;
            _cacheMetadata = cacheMetadata;
            _counterMetadata = counterMetadata;
            _counterValues = counterValues;
            _interval = interval;
            _ids.AssignAndAddCounters(counterMetadata.Counters);
        }

        /// <summary>
        /// These fields are set only by the second constructor. The first constructor leaves the
        /// factory and context null, and Initialize and Publish use _context to tell the modes
        /// apart.
        /// </summary>
        private readonly IMetricsTransporterFactory _transporterFactory;
        private readonly IPublisherContextMetaPublisher _context;
        private readonly List<ICounterMonitorableEntity> _entities = new List<ICounterMonitorableEntity>();

        /// <summary>
        /// For a component that publishes its own metadata (<paramref name="context"/>) and registers
        /// its counter sets; they go through the factory's transporter every five seconds.
        /// </summary>
        public MetricsPublisher(IMetricsTransporterFactory transporterFactory, IPublisherContextMetaPublisher context)
        {
            _transporterFactory = transporterFactory;
            _context = context;
            _interval = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Keys the local stores and every server call, and Dispose removes entries by it, so it
        /// must be set before Initialize. In the first mode a null value makes
        /// MetricsMetadataStore.Store throw, because Dictionary rejects null keys.
        /// </summary>
        public string SessionId { get; set; }

        public void RegisterMonitorableEntity(ICounterMonitorableEntity entity)
        {
            lock (_entities) _entities.Add(entity);
        }

        /// <summary>Sends the component's metadata and its counter sets' metadata again.</summary>
        public void RepublishMetaData()
        {
            IMetricsTransporter transporter = _transporterFactory?.CreateTransporter();
            // The factory is asked on every call and may return null; then nothing is sent. In the
            // first mode the factory itself is null, so this returns at once.
            if (transporter == null) return;
            _context.PublishMetadata(transporter);
            lock (_entities)
                foreach (ICounterMonitorableEntity entity in _entities)
                    transporter.PublishMetadata(SessionId, entity.Metadata);
        }

        private void PublishEntities()
        {
            IMetricsTransporter transporter = _transporterFactory?.CreateTransporter();
            if (transporter == null) return;
            ICounterMonitorableEntity[] entities;
            // Copies the list under the lock so that entity reads and network calls run outside
            // it. A registration during a publish therefore cannot break the loop.
            lock (_entities) entities = _entities.ToArray();
            foreach (ICounterMonitorableEntity entity in entities)
            {
                IntervalCounterDataCollection interval = entity.Data;
                CounterDataCollection data = new CounterDataCollection { Category = interval.PublisherType, InstanceName = interval.InstanceName, FromReplica = interval.FromReplica };
                data.Values.Add(interval);
                PublishCountersDataResult result = transporter.PublishData(SessionId, data);
                // A resend answer republishes the metadata of every entity, not only this one, and
                // the loop then continues with the next entity.
                if (result == PublishCountersDataResult.ResendClientId || result == PublishCountersDataResult.ResendClientMetadata)
                    RepublishMetaData();
            }
        }

        public string NCacheVersion => Version.GetVersion();

        public void Initialize()
        {
            if (_context != null) RepublishMetaData();
            else PublishMetadata();
            // The first tick comes one interval after the metadata is sent, then once every
            // interval. The timer does not wait for a slow tick, so ticks can overlap.
            _timer = new Timer(_ => Tick(), null, _interval, _interval);
        }

        public void PublishMetadata()
        {
            _counterMetadata.Version = NCacheVersion;
            // Stored even when there is no server, so the counter ids in locally kept snapshots
            // can still be turned back into names.
            MetricsMetadataStore.Store(SessionId, _counterMetadata);
            if (_server == null) return;
            // The delegate is called on every publish, so a resend carries the cache's current
            // state. Its SessionID is overwritten with this publisher's.
            CacheMetaData metadata = _cacheMetadata();
            metadata.SessionID = SessionId;
            _server.PublishMetadata(SessionId, NCacheVersion, metadata);
            _server.PublishMetadata(SessionId, _counterMetadata);
        }

        /// <summary>Reads and sends the counters once.</summary>
        public void Publish()
        {
            if (_context != null)
            {
                PublishEntities();
                return;
            }
            IntervalCounterDataCollection interval = new IntervalCounterDataCollection
            {
                Timestamp = DateTime.UtcNow,
                PublisherType = _counterMetadata.Category,
                InstanceName = _counterMetadata.InstanceName,
                FromReplica = _counterMetadata.FromReplica
            };
            foreach (KeyValuePair<string, double> counter in _counterValues())
                interval.Values[_ids.GetCounerID(counter.Key)] = counter.Value;

            MetricsSnapshotStore.Store(new MetricsSnapshot
            {
                SessionId = SessionId,
                Version = NCacheVersion,
                Category = _counterMetadata.Category,
                InstanceName = _counterMetadata.InstanceName,
                FromReplica = _counterMetadata.FromReplica,
                Timestamp = interval.Timestamp,
                Values = interval.Values
            });
            if (_server == null) return;

            CounterDataCollection data = new CounterDataCollection { Category = _counterMetadata.Category, InstanceName = _counterMetadata.InstanceName, FromReplica = _counterMetadata.FromReplica };
            data.Values.Add(interval);
            PublishCountersDataResult result = _server.PublishData(SessionId, data);
            // Only the metadata is sent again; the data just published is not resent.
            if (result == PublishCountersDataResult.ResendClientId || result == PublishCountersDataResult.ResendClientMetadata)
                PublishMetadata();
        }

        private void Tick()
        {
            try
            {
                // Every exception is caught and logged as a warning with the session id, and the
                // timer keeps running. An exception escaping a timer callback would end the
                // process.
                Publish();
            }
            catch (Exception e)
            {
                AppUtil.LogEvent("MetricsPublisher '" + SessionId + "': " + e.Message, EventLogEntryType.Warning);
            }
        }

        public void Dispose()
        {
            // Stops the timer before dropping this session's snapshot and metadata.
            _timer?.Dispose();
            MetricsSnapshotStore.Remove(SessionId);
            MetricsMetadataStore.Remove(SessionId);
        }
    }
}
