/*
 * A polling task for one server that asks it for the cluster's configured and running servers and
 * hands each list to ClusterManager through events. Each event is raised while holding the
 * manager's _sync_lock_server_stats, so handlers never run while another holder of that lock, such
 * as GetRunningServerNodes, is reading. The first successful poll asks for the full running list,
 * and later polls ask for the updated list.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.Management
{
    public class ServerStatsCollector : PollableStatsCollectorBase
    {
        string _clusterid;
        bool _running;
        ServerNode _node;
        ClusterManager _clusterManager;
        bool exceptionOccured;

        protected event ConfiguredServerStatsCollected _configuredServerStatsUpdateEvent;
        protected event RunningServerStatsCollected _runningServerStatsUpdateEvent;

        public event RunningServerStatsCollected OnRunningServerStatsUpdateEvent
        {
            add { _runningServerStatsUpdateEvent += value; }
            remove { _runningServerStatsUpdateEvent -= value; }
        }

        public event ConfiguredServerStatsCollected OnConfiguredServerStatsUpdateEvent
        {
            add { _configuredServerStatsUpdateEvent += value; }
            remove { _configuredServerStatsUpdateEvent -= value; }
        }

        /// <summary>
        /// This TaskId is only a default; ClusterManager replaces it with a per-server id.
        /// </summary>
        public ServerStatsCollector(ServerNode node, ClusterManager clusterManager)
        {
            _clusterManager = clusterManager;
            _clusterid = _clusterManager.Name;
            _node = node;
            TaskId = "ServerStatsCollector";
        }

        /// <summary>
        /// Collects the configured and running servers of the cluster and raises the update events.
        /// </summary>
        protected override void CollectStats()
        {
            try
            {
                // ClusterManager sets Disposed when it unregisters this task, which turns later
                // polls into no-ops.
                if (!Disposed)
                {
                    CacheServer cacheServer = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString());
                    List<Node> configuredServers = cacheServer.GetUpdatedCacheServers(_clusterid);
                    List<ServerNode> runningServers;

                    lock (_clusterManager._sync_lock_server_stats)
                    {
                        // A null list raises nothing.
                        if (configuredServers != null && _configuredServerStatsUpdateEvent != null)
                        {
                            _configuredServerStatsUpdateEvent(_node, configuredServers);
                        }
                    }

                    if (!_running)
                    {
                        runningServers = cacheServer.GetRunningCacheServers(_clusterid);
                        // Set only after the full list arrives, so a failed first fetch is retried
                        // as a full fetch on the next poll.
                        _running = true;
                    }
                    else
                    {
                        runningServers = cacheServer.GetUpdatedRunningCacheServers(_clusterid);
                    }

                    lock (_clusterManager._sync_lock_server_stats)
                    {
                        if (runningServers != null && _runningServerStatsUpdateEvent != null)
                        {
                            _runningServerStatsUpdateEvent(_node, runningServers);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in the collector's life is logged; later ones are
                // swallowed.
                if (!exceptionOccured)
                {
                    exceptionOccured = true;
                    ErrorLogger.WriteToLog(ex);
                }
            }
        }
    }
}
