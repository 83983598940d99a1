/*
 * Each poll, unless the collector is disposed, asks the server at the node's IP for its client
 * process statistics and passes the node and the list to subscribers of
 * OnClientProcessStatsCollectedEvent. Any exception is caught inside CollectStats, and only the
 * first one is logged for each instance.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.ClientProcessStats
{
    /// <summary>Polls one server for the client processes it serves.</summary>
    public class ClientProcessStatsCollector : PollableStatsCollectorBase
    {
        protected event ClientProcessStatsCollected _clientProcessStatsCollectedEvent;
        private readonly ClusterManager _clusterManager;
        private readonly ServerNode _node;
        private bool exceptionOccured;

        public ClientProcessStatsCollector(ServerNode node, ClusterManager clusterManager)
        {
            _clusterManager = clusterManager;
            _node = node;
            // Every instance gets this same TaskId, whatever its node.
            TaskId = "ClientProcessStatsCollector";
        }

        public event ClientProcessStatsCollected OnClientProcessStatsCollectedEvent
        {
            add { _clientProcessStatsCollectedEvent += value; }
            remove { _clientProcessStatsCollectedEvent -= value; }
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    // Unlike the cache statistics call, CacheServer does not swallow remote
                    // failures here, so they reach the catch below. Null comes back only when
                    // there is no connection or the server sends no array.
                    List<NCache.Common.Monitoring.ClientProcessStats> stats = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).GetClientProcessStats(_clusterManager.Name);
                    _clientProcessStatsCollectedEvent?.Invoke(_node, stats);
                }
            }
            catch (Exception e)
            {
                if (!exceptionOccured)
                {
                    exceptionOccured = true;
                    ErrorLogger.WriteToLog(e);
                }
            }
        }
    }
}
