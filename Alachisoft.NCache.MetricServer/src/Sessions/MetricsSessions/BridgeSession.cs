/*
 * Metrics session for a bridge; its published counters are labelled with the bridge's name, config
 * id, server and replica flag. It can be built from a full Bridge object or from only a config id
 * and name.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.DataModel;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.MetricServer.Sessions.MetricsSessions
{
    public class BridgeSession : MetricsSession
    {
        private Bridge _bridge;
        private string _bridgeconfigId;
        private string _bridgeName;

        public Bridge BridgeMetadata
        {
            get { return _bridge; }
        }

        public BridgeSession(string sessionId,Bridge bridge) : base(sessionId, MetricPublisher.Bridge, "")
        {
            _bridge = bridge;
            // The name and config id are copied into fields, so GetParamsList reads them the same
            // way in both construction paths.
            _bridgeconfigId = bridge.BridgeConfigId;
            _bridgeName = bridge.BridgeName;
            // Writes this session's id back onto the Bridge object passed in.
            _bridge.SessionId = sessionId;
            

        }


        /// <summary>
        /// No bridge object is kept, so server and replica flag are published as empty values.
        /// </summary>
        public BridgeSession(string sessionId ,string bridgeconfigId, string bridgeName) : base(sessionId, MetricPublisher.Bridge, "")
        {
            _bridgeconfigId = bridgeconfigId;
            _bridgeName = bridgeName;
        }

        #region [MetricSession Virtual Methods Implementation]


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
            // Label order is name, config id, server, then the replica flag as text from
            // bool.ToString, "True" or "False".
            return new List<string> { _bridgeName, _bridgeconfigId, _bridge != null ? _bridge.Server : string.Empty, _bridge != null ? _bridge.IsReplica.ToString() : string.Empty };
        }

        #endregion

    }
}
