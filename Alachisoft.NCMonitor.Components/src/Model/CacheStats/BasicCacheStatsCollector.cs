/*
 * Each poll, unless the collector is disposed, fetches the cache node statistics from the server
 * at the node's IP, using the cluster manager's name as cache id, and passes the node and the list
 * to subscribers of OnCacheStatsUpdateEvent. Any exception is caught inside CollectStats, and only
 * the first is logged.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.CacheStats
{
    /// <summary>
    /// Polls one server for the statistics of the cluster's cache on it (sizes and status) and
    /// hands them to the subscribers.
    /// </summary>
    public class BasicCacheStatsCollector : PollableStatsCollectorBase
    {
        protected event CacheStatsCollected _cacheStatsUpdateEvent;
        private readonly ClusterManager _clusterManager;
        private readonly ServerNode _node;
        private bool exceptionOccured;

        public BasicCacheStatsCollector(ServerNode node, ClusterManager clusterManager)
        {
            _clusterManager = clusterManager;
            _node = node;
            TaskId = "BasicCacheStatsCollector";
        }

        public event CacheStatsCollected OnCacheStatsUpdateEvent
        {
            add { _cacheStatsUpdateEvent += value; }
            remove { _cacheStatsUpdateEvent -= value; }
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    // GetCacheStatistics swallows remote failures and returns null when there is
                    // no connection or no data, so subscribers can receive a null list.
                    List<CacheNodeStatistics> stats = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString()).GetCacheStatistics(_clusterManager.Name);
                    _cacheStatsUpdateEvent?.Invoke(_node, stats);
                }
            }
            catch (Exception e)
            {
                // The flag is never reset, so later failures of this instance go unlogged.
                if (!exceptionOccured)
                {
                    exceptionOccured = true;
                    ErrorLogger.WriteToLog(e);
                }
            }
        }
    }
}
