/*
 * Tracks cache size per server node for a graph in the web monitor. RegisterToken builds the stats
 * callback, then for each server node reports the single label "global" to _statsReceiver and
 * calls CreateTask. CreateTask creates a BasicCacheStatsCollector, subscribes the callback, adds
 * the collector to the cluster manager's PollingManager and stores it in _dictToken under the
 * lower-cased IP. When a node leaves, its collector is detached and removed, and
 * _eventClusterNodeLeft is raised. UnRegisterToken tears down all collectors at once under
 * _synLock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Web.Controller;
using System;
using System.Collections.Generic;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using Alachisoft.NCMonitor.Web.Controller.Server;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    internal class CacheSizeGraphController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.CacheSizeGraphController
    {
        private ClusterManager _clusterManager;
        /// <summary>
        /// GetStats returns this receiver's entries, or a new empty list while it is null.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;

        #region nCache Controller APIs

        public override List<GraphEntry> GetStats()
        {
            if (_statsReceiver == null)
            {
                return new List<GraphEntry>();
            }
            else
            {
                return _statsReceiver.GetStats();
            }
        }

        public override void Initialize(IControllerArgument[] arguments)
        {
            argumentConfig = (ArgumentConfig[])arguments;
        }

        #endregion

        #region Local Methods

        /// <summary>
        /// Raised from OnNodeLeftHandler with a NodeEventArgs carrying the node that left.
        /// </summary>
        protected override event Components.Delegates.WidgetNodeLeft _eventClusterNodeLeft;

        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
                // The callback is built before the loop because CreateTask subscribes it to every
                // new collector, and subscribing a null delegate to an event adds nothing.
                cacheStatsCollectedcallback = new Components.Delegates.CacheStatsCollected(OnCacheStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    // Every node reports the same "global" label, so a three-node cluster sends
                    // "global" three times.
                    _statsReceiver.OnNodeJoinedHandler("global");
                    CreateTask(serverNode);
                }
            }
        }

        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                foreach (Alachisoft.NCMonitor.Components.Model.CacheStats.BasicCacheStatsCollector token in _dictToken.Values)
                {
                    token.OnCacheStatsUpdateEvent -= cacheStatsCollectedcallback;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                }
                // Clearing the dictionary lets a later RegisterToken create fresh collectors,
                // since CreateTask skips IPs that are already present.
                _dictToken.Clear();
                cacheStatsCollectedcallback = null;
            }
        }

        protected override void CreateTask(ServerNode serverNode)
        {
            // A node that is already tracked is skipped, so repeated calls leave one collector per
            // IP.
            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                return;

            string id = serverNode.Address.IpAddress.ToString().ToLower();
            var tokenStatsCollector = new Components.Model.CacheStats.BasicCacheStatsCollector(serverNode , _clusterManager);

            tokenStatsCollector.TaskId = "BasicCacheStatsCollector" + id;

            tokenStatsCollector.OnCacheStatsUpdateEvent += cacheStatsCollectedcallback;

            _clusterManager.PollingManager.AddPollingTask(tokenStatsCollector);

            _dictToken.Add(id, tokenStatsCollector);
        }

        #endregion

        protected override void RegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            base.OnNodeJoinedHandler(cluster, node);
            // Joins report "global", as RegisterToken does.
            _statsReceiver.OnNodeJoinedHandler("global");
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                // If node is not a ServerNode, the as cast yields null and the Address access
                // below throws NullReferenceException.
                ServerNode serverNode = node as ServerNode;
                Alachisoft.NCMonitor.Components.Model.CacheStats.BasicCacheStatsCollector token;
                if (_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out token))
                {
                    token.OnCacheStatsUpdateEvent -= cacheStatsCollectedcallback;
                    token.Disposed = true;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                    _dictToken.Remove(serverNode.Address.IpAddress.ToString());
                }
                // The left event is raised whether or not a collector was found for the node.
                NodeEventArgs args = new NodeEventArgs();
                args.Node = serverNode;
                _eventClusterNodeLeft?.Invoke(this, args);
            }

           // Unlike joins, the leave label is the node's IP, with " (replica)" for replicas, and
           // it is sent after the lock is released.
           _statsReceiver.OnNodeLeftHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }
    }
}
