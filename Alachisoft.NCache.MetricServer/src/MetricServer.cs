using System;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.MetricServer
{
    /// <summary>
    /// Metric Server class used by publishers to publish data and metadata counters to the metric server via IPC Channels
    /// </summary>
    public class MetricServer : IMetricServer, IDisposable
    {
        /// <summary>
        /// Created once in Intialize; every publish call goes through it, so it must exist before
        /// any publisher connects.
        /// </summary>
        private SessionManager _sessionManager;

        private NCacheLogger Logger = new NCacheLogger();
        
        /// <summary>
        /// Initialization runs in the constructor, so the instance can take publish calls as soon
        /// as it is constructed.
        /// </summary>
        public MetricServer()
        {
            Intialize();
        }

        /// <summary>
        /// Initializes all the components of the Metric Server
        /// Such as the logger and the SessionManager
        /// </summary>
        public void Intialize()
        {
            // Guards against a second call creating another SessionManager, which would start
            // another background thread and register the agents again.
            if (_sessionManager == null)
            {
                // The logger is initialized before SessionManager is built because SessionManager
                // logs through it from its own setup.
                Logger.Initialize(LoggerNames.MetricServer);
                _sessionManager = new SessionManager(Logger);
            }

        }

        /// <summary>
        /// Closes all the components and releases resources
        /// </summary>
        public void Dispose()
        {
            // Sessions and agents are stopped before the logger closes, so shutdown errors can
            // still be logged.
            _sessionManager.Dispose();
            Logger.Close();
        }

        /// <summary>
        /// Publishes cache metadata
        /// </summary>
        /// <param name="sessionId">Unique Session Id unique for every publisher</param>
        /// <param name="cacheMeta">Cache Metadata Contains names for the instance and its category and its counters</param>
        public void PublishMetadata(string sessionId, string version, CacheMetaData cacheMeta)
        {
            // Metadata publishing swallows and logs failures so one bad publisher cannot break the
            // IPC channel for the others.
            try
            {
                _sessionManager.PublishCacheMetadata(sessionId,version, cacheMeta);
            }
            catch (Exception e)
            {
                // Logged as the full exception text, including the stack trace.
                Logger.Error("Metric Server", e.ToString());
            }
        }
        /// <summary>
        /// Publishes bridge metadata
        /// </summary>
        /// <param name="sessionId">Unique Session Id unique for every publisher</param>
        /// <param name="bridgeMetaData">Bridge Metadata Contains names for the instance and its category and its counters</param>
        public void PublishMetadata(string sessionId, string version, BridgeMetaData bridgeMetaData)
        {
            try
            {
                _sessionManager.PublishBridgeMetadata(sessionId, version, bridgeMetaData);
            }
            catch (Exception e)
            {
                Logger.Error("Metric Server", e.ToString());
            }
        }

        /// <summary>
        /// Metadata from a bridged cache; errors are logged and not rethrown, as with the other
        /// metadata overloads.
        /// </summary>
        public void PublishMetadata(string sessionId, string version, BridgeCacheMetaData bridgeMetaData)
        {
            try
            {
                _sessionManager.PublishBridgedCacheMetadata(sessionId,version, bridgeMetaData);
            }
            catch (Exception e)
            {
                Logger.Error("Metric Server", e.ToString());
            }
        }

        /// <summary>
        /// Publishes client metadata
        /// </summary>
        /// <param name="sessionId">Unique Session Id unique for every publisher</param>
        /// <param name="clientMeta">Client Metadata Contains names for the instance and its category and its counters</param>
        public void PublishMetadata(string sessionId,string version, ClientMetaData clientMeta)
        {
            try
            {
                _sessionManager.PublishClientMetadata(sessionId, version, clientMeta);
            }
            catch (Exception e)
            {
                Logger.Error("Metric Server", e.ToString());
            }
        }
        
        /// <summary>
        /// Publishes counter metadata
        /// </summary>
        /// <param name="sessionId">Unique Session Id unique for every publisher</param>
        /// <param name="counterMeta">Counter Metadata Contains all the counters registered by the publisher</param>
        public void PublishMetadata(string sessionId, CounterMetadataCollection counterMeta)
        {
            // If no session exists yet for this publisher, the counter metadata is silently
            // dropped by SessionManager.
            try
            {
                _sessionManager.PublishCountersMetadata(sessionId, counterMeta);
            }
            catch (Exception e)
            {
                Logger.Error("Metric Server", e.ToString());
            }
        }
        
        /// <summary>
        /// Publishes Events 
        /// </summary>
        /// <param name="sessionId">Unique Session Id unique for every publisher</param>
        /// <param name="eventsMeta">Meta for the event</param>
        public void PublisData(string sessionId, Object eventsMeta)
        {
            //do nothing as of now
        }
        
        /// <summary>
        /// Publishes counter data
        /// </summary>
        /// <param name="session">Unique Session Id unique for every publisher</param>
        /// <param name="data">Counter Data contain all the counter values for counters to be published to FOC</param>
        
        public Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult PublishData(string session, CounterDataCollection data)
        {
            // Unlike the metadata calls, a failure here is logged and then rethrown, so the
            // publisher sees the error.
            try
            {
                // The result can ask the publisher to resend its client id or metadata when the
                // session is unknown or not yet persisted.
                return _sessionManager.PublishCountersData(session, data);
            }
            catch (Exception e)
            {
                Logger.Error("Metric Server", e.ToString());

                throw;
            }
        }
        /// <summary>
        /// Publishes API logging data
        /// </summary>
        /// <param name="session">the id of the session to be associated with the published data</param>
        /// <param name="data">Api log data</param>
        
        public void PublishData(string session, APILogDataCollection data)
        {
        }
        /// <summary>
        /// Publishes Cluster Stats Data
        /// </summary>
        /// <param name="session">the id of the session to be associated with the published data</param>
        /// <param name="data">Cluster Stats data</param>
        public void PublishData(string session, ClusterHealthData data)
        {
        }
    }
}
