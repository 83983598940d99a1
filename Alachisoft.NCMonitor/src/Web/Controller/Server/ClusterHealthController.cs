/*
 * Drives cluster health collection for the web monitor, one collector per server node.
 * RegisterToken creates the health stats callback, then for each server node reports its label to
 * _statsReceiver and calls CreateTask. CreateTask builds a WebClusterHealthStatsCollector,
 * subscribes the callback, adds it to the cluster manager's PollingManager and stores it in
 * _dictToken under the IP string. Join and leave events pass through the base handlers and then
 * report the node label. UnRegisterToken removes every collector at once; both token methods hold
 * _synLock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Web.Controller;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    internal class ClusterHealthController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.ClusterHealthController
    {
        private ClusterManager _clusterManager;
        /// <summary>
        /// Source for GetStats, which returns a new empty list while this is null.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;
        #region nCache Controller APIs

        protected override event Components.Delegates.WidgetNodeLeft _eventClusterNodeLeft;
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

        /// <summary>
        /// The cast requires the runtime array to be ArgumentConfig[]; null passes through
        /// unchanged.
        /// </summary>
        public override void Initialize(IControllerArgument[] arguments)
        {
            argumentConfig = (ArgumentConfig[])arguments;
        }

        #endregion

        #region Controller Local APIs


        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
                // The callback must exist before the loop, because CreateTask subscribes it to
                // each new collector.
                eventClusterHealthStatsCollectedcallback = new Components.Delegates.ClusterHealthStatsCollected(OnClusterHealthStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                    CreateTask(serverNode);
                }
            }
        }

        /// <summary>
        /// Removes node handlers, then detaches the callback from each
        /// collector and stops its polling before clearing the dictionary.
        /// </summary>
        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                foreach (Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth.ClusterHealthStatsCollector token in _dictToken.Values)
                {
                    token.OnClusterHealthStatsUpdateEvent -= eventClusterHealthStatsCollectedcallback;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                }
                // With the dictionary empty, the next RegisterToken creates collectors for all
                // nodes again.
                _dictToken.Clear();
                eventClusterHealthStatsCollectedcallback = null;
            }
        }

        protected override void CreateTask(ServerNode serverNode)
        {
            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                return;

            string id = serverNode.Address.IpAddress.ToString();
            var tokenStatsCollector = new WebClusterHealthStatsCollector(serverNode, _clusterManager);

            tokenStatsCollector.TaskId = "ClusterHealthStatsCollector" + id;

            tokenStatsCollector.OnClusterHealthStatsUpdateEvent += eventClusterHealthStatsCollectedcallback;

            _clusterManager.PollingManager.AddPollingTask(tokenStatsCollector);

            _dictToken.Add(id, tokenStatsCollector);
        }

        protected override void RemoveTask(ServerNode serverNode)
        {

        }

        #endregion

        protected override void RegisterNodeHandler()
        {
            // Removal in UnRegisterNodeHandler only takes effect with these same delegate
            // instances.
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        #region NCache Server Controller
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            base.OnNodeJoinedHandler(cluster, node);
            // The base handler runs first; the cast throws InvalidCastException if the node is not
            // a ServerNode.
            _statsReceiver.OnNodeJoinedHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }
       

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            // Whatever the base handler does runs first; this override only adds the receiver
            // notification, with the same label as on join.
            base.OnNodeLeftHandler(cluster, node);         
            _statsReceiver.OnNodeLeftHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }

        #endregion
    }
}
