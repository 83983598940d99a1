/*
 * Data-model record for bridge metadata that adds an integer key and a list of metric sessions.
 * FromBridgeMetaData copies seven fields from a BridgeMetaData into a new Bridge and leaves Id at
 * zero and Metrics null.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    // ReSharper disable once InconsistentNaming
    public class Bridge : BridgeMetaData
    {
        public int Id { get; set; }

        public virtual List<MetricsDBSession> Metrics { set; get; }

        /// <summary>
        /// A null bridgeMeta throws NullReferenceException, because every field is read from it.
        /// </summary>
        internal static Bridge FromBridgeMetaData(BridgeMetaData bridgeMeta)
        {
            return new Bridge
            {
                BridgeConfigId = bridgeMeta.BridgeConfigId,
                BridgeName = bridgeMeta.BridgeName,
                CacheId = bridgeMeta.CacheId,
                EnvironmentName = bridgeMeta.EnvironmentName,
                SessionId = bridgeMeta.SessionId,
                IsReplica = bridgeMeta.IsReplica,
                Server = bridgeMeta.Server
            };
        }
    }
}
