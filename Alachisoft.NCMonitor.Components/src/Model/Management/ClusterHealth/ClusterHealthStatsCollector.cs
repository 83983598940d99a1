/*
 * Each poll looks up the cache server by the node's IP address, fetches its node statistics, its
 * clients and the cluster's connectivity, and raises one ClusterHealthEventArgs per statistic
 * entry. A server holding both a main node and a replica therefore reports twice per poll. The
 * manager is read once per poll from the overridable Manager property. Failures inside a poll are
 * caught, and only the first is logged.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth
{
    /// <summary>
    /// Polls one server for the health of its cache nodes (the main one and a replica): their
    /// status, the running servers of the cluster each cannot see, and the clients it serves.
    /// </summary>
    public class ClusterHealthStatsCollector : PollableStatsCollectorBase
    {
        protected event ClusterHealthStatsCollected _clusterHealthStatsUpdateEvent;
        private readonly ServerNode _node;
        private readonly string _clusterName;
        private bool exceptionOccured;

        public ClusterHealthStatsCollector(ServerNode node, string clusterName)
        {
            _node = node;
            _clusterName = clusterName;
            TaskId = "ClusterHealthStatsCollector";
        }

        public event ClusterHealthStatsCollected OnClusterHealthStatsUpdateEvent
        {
            add { _clusterHealthStatsUpdateEvent += value; }
            remove { _clusterHealthStatsUpdateEvent -= value; }
        }

        protected virtual ClusterManager Manager
        {
            get { return ClusterManager.Instance; }
        }

        protected override void CollectStats()
        {
            try
            {
                if (Disposed) return;
                ClusterManager manager = Manager;
                CacheServer server = manager.GetCacheServer(_node.Address.IpAddress.ToString());
                List<CacheNodeStatistics> stats = server.GetCacheStatistics(_clusterName);
                // No statistics means nothing to report, so no event is raised for this poll.
                if (stats == null) return;
                List<ClientNode> clients = server.GetCacheClients(_clusterName);
                List<ClusterConnectedNodes> connectivity = manager.GetRunningNodeConnectivity();

                foreach (CacheNodeStatistics stat in stats)
                {
                    ClusterHealthEventArgs args = new ClusterHealthEventArgs();
                    args.Node = _node.Address.IpAddress.ToString();
                    args.IsReplica = stat.Node != null && stat.Node.IsReplica;
                    args.Status = stat.Status;
                    // Every node of this server gets the same count, the server's clients for the
                    // cluster; with three clients, both the main and the replica entries report 3.
                    args.ClientCount = clients != null ? clients.Count : 0;

                    // Picks this server's connectivity entry with the same replica flag; when none
                    // matches, no server is counted as broken.
                    ClusterConnectedNodes seen = connectivity.Find(c => c.Node.Address.Equals(_node.Address) && c.Node.IsReplica == args.IsReplica);
                    foreach (ServerNode running in manager.GetRunningServerNodes())
                    {
                        string address = running.Address.ToString();
                        // Addresses are compared in string form; the BrokenServer check keeps a
                        // server that appears twice among the running nodes from being added
                        // twice.
                        if (seen != null && !seen.Servers.Contains(address) && !args.BrokenServer.Contains(address))
                            args.BrokenServer.Add(address);
                    }
                    _clusterHealthStatsUpdateEvent?.Invoke(args);
                }
            }
            catch (Exception e)
            {
                // The flag is set once and never cleared here, so failures on later polls stay out
                // of the log.
                if (!exceptionOccured)
                {
                    exceptionOccured = true;
                    ErrorLogger.WriteToLog(e);
                }
            }
        }
    }
}
