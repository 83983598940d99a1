/*
 * Polls one server node for the latest client list of the cluster named by a ClusterManager, then
 * passes the node and its clients to subscribers of OnClientStatsStatsUpdateEvent. The cluster
 * name is captured once at construction. Each CollectStats call looks up the node's CacheServer by
 * IP address and asks it for updated clients. The event is raised only when that list is non-null
 * and a handler is subscribed. Exceptions are caught so collection does not throw, and only the
 * first one is logged.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Alachisoft.NCache.Common.Util;

using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;
using MC = Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCMonitor.Components.Model.Management
{
    /// <summary>
    /// Implements IStatsCollector to collect stats 
    /// from server nodes
    /// </summary>
    public class ClientStatsCollector : PollableStatsCollectorBase
    {
        /// <summary>
        ///  Raised when stats are collected
        /// </summary>
        protected event ClientStatsCollected _clientStatsUpdateEvent;

        ClusterManager _clusterManager;
        String _clusterid;
        ServerNode _node;
        /// <summary>
        /// Set on the first caught exception and never reset here, so later failures are swallowed
        /// without logging.
        /// </summary>
        bool exceptionOccured = false;
        public ClientStatsCollector(ServerNode node, ClusterManager clusterManager)
        {
            _clusterManager = clusterManager;
            // Read once here, so later changes to the manager's name are not picked up.
            _clusterid = clusterManager.Name;
            _node = node;
            this.TaskId = "ClientStatsCollector";
        }

        /// <summary>
        /// Raised when client stats update occurs
        /// </summary>
        public event ClientStatsCollected OnClientStatsStatsUpdateEvent
        {
            add { _clientStatsUpdateEvent += value; }
            remove { _clientStatsUpdateEvent -= value; }
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    // The CacheServer is found by the node's IP string. GetUpdatedCacheClients
                    // binds it to _clusterid if no cache is bound yet.
                    List<ClientNode> clients = _clusterManager.GetCacheServer(
                        _node.Address.IpAddress.ToString()).GetUpdatedCacheClients(_clusterid);
                    
                    if(clients != null)
                        if (_clientStatsUpdateEvent != null)
                        {
                            _clientStatsUpdateEvent.Invoke(_node, clients);
                        }
                }
            }
            catch (Exception ex)
            {
                if (!exceptionOccured)
                {
                    this.exceptionOccured = true;
                    ErrorLogger.WriteToLog(ex);
                }
            }
        }
    }
}
