/*
 * Adds lifetime tracking and publisher identification on top of the counter buffering in
 * CounterSession. The publisher type is taken from the session ID at construction, and both
 * incoming metadata and incoming data stamp a write time. The read and write times then decide
 * whether the session is active or expired. Initialize sets up the in-memory index, with a default
 * window of 30, and must run before data is added; Persist then publishes pending samples only
 * while writes are recent.
 */
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.MetricServer.MetricsAgents;
using System;


namespace Alachisoft.NCache.MetricServer.Sessions
{
    public abstract class MetricsSession :CounterSession
    {

        #region [Fields]


        private MetricPublisher _publisher;
        string publisherId;
        private bool _isMetadataPersisted = true;
        protected MetricsDBSession _metric;
        protected PublisherVersion _publisherVersion;
        /// <summary>
        /// Idle limits in seconds: a session stays read active for 100 seconds after its last read
        /// and write active for 30 seconds after its last write.
        /// </summary>
        const int _readExpirationTime = 100;
        const int _writeExpirationTime = 30;
        protected string _sessionId;


        #endregion

        #region [Properties]
        /// <summary>
        /// Hides the base Metric and reads this class's own _metric field, a separate field from
        /// the base one.
        /// </summary>
        public new MetricsDBSession Metric
        {
            get { return _metric; }
        }

        public DateTime? LastWriteTime
        {
            get;
            private set;
        }
        public DateTime? LastReadTime
        {
            get;
            private set;
        }

        public string Version
        {
            get;
            set;
        }

        public ILogger Logger
        {
            get;
            set;
        }

        public MetricPublisher Publisher
        {
            get { return _publisher; }
        }

        public string SessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// Follows the base flag set by CreateCounters, so it turns true only after counters are
        /// registered, unless a subclass overrides it.
        /// </summary>
        public virtual bool IsMetadataPersisted
        {
            get { return this.CountersMetaPersisted; }
        }

        /// <summary>
        /// Passed to IntializeCounters as the sliding window; subclasses can change it before
        /// Initialize runs.
        /// </summary>
        protected int InMemoryInterval { get; set; } = 30;

        #endregion

        /// <summary>
        /// The publisher argument acts as a fallback, since UpdatedPublisher may replace it from
        /// the session ID.
        /// </summary>
        public MetricsSession(string sessionId, MetricPublisher publisher, string cacheConfigId) 
            : base(cacheConfigId)
        {
            this._sessionId = sessionId;
            this._publisher = publisher;
            this.UpdatedPublisher();
        }

        #region [Publisher Identification Methods]
        /// <summary>
        /// Reads the second colon-separated part of the session ID; for example, x:Bridge:y gives
        /// Bridge. Matching is exact and case-sensitive, so an ID without a colon or with an
        /// unrecognized type keeps the constructor's publisher.
        /// </summary>
        protected void UpdatedPublisher()
        {
            var sessionIdParts = _sessionId.Split(':');
            if (sessionIdParts.Length > 1)
            {
                string type = sessionIdParts[1];
                if (type.Equals("NCache"))
                {
                    this._publisher = MetricPublisher.NCache;
                }
                if (type.Equals("Bridge"))
                {
                    this._publisher = MetricPublisher.Bridge;
                }
                if (type.Equals("NCacheClient"))
                {
                    this._publisher = MetricPublisher.Client;
                }
                if (type.Equals("BridgedCache"))
                {
                    this._publisher = MetricPublisher.BridgedCache;
                }
                if (type.Equals("NCachePersistence"))
                {
                    this._publisher = MetricPublisher.NCachePersistence;
                }
                if (type.Equals("NCacheLucene"))
                {
                    this._publisher = MetricPublisher.NCacheLucene;
                }
            }
        }
        #endregion

        #region Initilization methods

        #region [MetricsAgents]

        /// <summary>
        /// Initializes the in-memory counters of the session.
        /// </summary> 
        public virtual void Initialize(NCacheLogger logger, MetricsAgentManager metricsAgentManager)
        {
            this.Logger = logger;
            this.CounterRefTime = 0;
            // Must come before AddCountersData, whose path locks the index created here.
            IntializeCounters(InMemoryInterval,Logger, metricsAgentManager);
        }  


        #endregion


        #endregion

        #region Manage Counters



        protected void UpdateWriteTime()
        {
            this.LastWriteTime = DateTime.UtcNow;
        }
        protected void UpdateReadTime()
        {
            this.LastReadTime = DateTime.UtcNow;
        }
        /// <summary>
        /// True only when a write happened within the last 30 seconds; a session that never wrote
        /// is inactive.
        /// </summary>
        public bool IsWriteActive()
        {
            if (this.LastWriteTime.HasValue)
            {
                double span = (DateTime.UtcNow).Subtract(this.LastWriteTime.Value).TotalSeconds;
                return this.LastWriteTime.HasValue && span <= _writeExpirationTime;
            }

            return false;
        }

        /// <summary>
        /// Same rule for reads, with a 100-second limit.
        /// </summary>
        public bool IsReadActive()
        {
            if (this.LastReadTime.HasValue)
            {
                if (this.LastReadTime.HasValue)
                {
                    double span = (DateTime.UtcNow).Subtract(this.LastReadTime.Value).TotalSeconds;
                    return span <= _readExpirationTime;
                }

                return false;
            }
            return false;
        }

        /// <summary>
        /// A session expires only when both sides are idle, so recent reads keep it alive even
        /// without writes.
        /// </summary>
        public bool IsExpired()
        {
            return !IsReadActive() && !IsWriteActive();
        }

        /// <summary>
        /// Persists the session metadata; overridden by sessions that keep metadata.
        /// </summary>
        public virtual void PersistMetadata()
        {

        }

        public virtual void PersistMetricMetadata()
        {

        }

        #endregion

       
        /// <summary>
        /// Persists the in-memory counter data while the session is write active.
        /// </summary>
        public virtual void Persist()
        {
            // Skipped once the last write is older than 30 seconds, and pending samples then keep
            // their flags.
            if (IsWriteActive())
                PersistCounters();
        }
        /// <summary>
        /// Persists the session metadata if it has not been persisted yet.
        /// </summary>
        public virtual void PersistSessionMetadata()
        {
            // Because IsMetadataPersisted reads the base flag, PersistMetadata runs on every call
            // until CreateCounters has completed.
            if (!this.IsMetadataPersisted)
            {
                PersistMetadata();
                _isMetadataPersisted = true;
            }
        }


        #region [Virtual Methods] 
        public virtual void LoadMetricDbSession()
        {
        }

        /// <summary>
        /// Adds the counters metadata.
        /// </summary>
        /// <param name="counterMeta">The counter meta.</param>
        public virtual void AddCountersMetadata(CounterMetadataCollection counterMeta)
        {
            // Refreshing the write time first keeps the session write active, so Persist proceeds
            // and IsExpired stays false for the next 30 seconds.
            UpdateWriteTime();
            StoreCountersMetadata(counterMeta);
        }

        /// <summary>
        /// Adds the counters data.
        /// </summary>
        /// <param name="counterData">The counter data.</param>
        public virtual void AddCountersData(string sessionId,CounterDataCollection counterData)
        {
            // The write time is refreshed before buffering, for the same reason as with metadata.
            UpdateWriteTime();
            StoreCountersData(sessionId, counterData);
        }

        #endregion
    }
}
