/*
 * Metrics session for a cache attached to a bridge. Counter values go to the agent manager
 * labelled with the bridge id, bridge config id, cache id and the configured cluster bind IP. Only
 * the constructor given a non-null BridgeCache stores metadata.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.MetricServer.MetricsAgents;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.MetricServer.Sessions.MetricsSessions
{
    public class BridgedCacheSession : MetricsSession
    {
        private BridgeCache _bridge;
        private string _cacheId;


        public BridgeCache BridgedCacheMetadata
        {
            get { return _bridge; }
        }

        public BridgedCacheSession(string sessionId): base(sessionId,MetricPublisher.BridgedCache,"")
        {
        }

        public BridgedCacheSession(string sessionId,BridgeCache bridgeCache) : base(sessionId, MetricPublisher.BridgedCache, "")
        {
            // A null BridgeCache leaves _bridge null, as the other two constructors do.
            if (bridgeCache != null)
            {
                _bridge = bridgeCache;
                // Stamps the session id onto the BridgeCache, so the metadata records its session.
                _bridge.SessionId = sessionId;
            }
        }

        public BridgedCacheSession(string sessionId,string bridgeId  ,string cacheID) : base(sessionId, MetricPublisher.BridgedCache, "")
        {
           
        }
        public override void PublishMetric(string instanceName, CounterData counterData)
        {

            try
            {
                _metricsAgentManager.PublishCounterData(instanceName, counterData, GetParamsList());
            }
            catch (Exception ex)
            {
                _logger.Error("MetricServer", ex.ToString());
            }
        }

        protected override List<string> GetParamsList()
        {
            // Reads _bridge, so it needs a session built with a non-null BridgeCache. The fourth
            // value is the cluster bind address from service configuration, not a property of the
            // cache.
            return new List<string> { _bridge.BridgeId, _bridge.BridgeConfigId, _bridge.CacheId, ServiceConfiguration.BindToClusterIP.ToString() };
        }
    }
}
