/*
 * Gathers topic statistics from each cache server node through polling collectors for the web
 * monitor. RegisterToken hooks node events. For each server not yet tracked, it announces the
 * server to the WebStatsReceiver and creates a TopicStatsCollector whose results go to
 * OnTopicStatsCollected. Collectors live in DictToken under the lowercased IP and are torn down on
 * node leave or in UnRegisterToken. A node leaving also raises EventClusterNodeLeft and tells the
 * receiver, and DictToken changes in those paths happen under SynLock.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;



using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    public class TopicStatsController : Components.Controller.NCache.Server.TopicStatsController
    {

        /// <summary>
        /// Supplies the polling manager that runs each collector.
        /// </summary>
        private ClusterManager _clusterManager;

        /// <summary>
        /// Hears nodes by display name, with replica servers carrying a " (replica)" suffix.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;

        /// <summary>
        /// Raised from OnNodeLeftHandler while the lock is held, when a subscriber is present.
        /// </summary>
        protected override event WidgetNodeLeft EventClusterNodeLeft;

        /// <summary>
        /// returns Topic statistics
        /// </summary>
        /// <returns>System.Collections.Generic.List<GraphEntry></returns>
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

        public override void Initialize(Components.DOM.Controller.IControllerArgument[] arguments)
        {
            // The cast throws InvalidCastException unless the array's runtime type is
            // ArgumentConfig[].
            this.argumentConfig = (ArgumentConfig[])arguments;
        }

        /// <summary>
        /// registers for topic stat collector
        /// </summary>
        protected override void RegisterToken()
        {
            lock (this.SynLock)
            {
                // Calls the base class's RegisterNodeHandler, not the override further down.
                base.RegisterNodeHandler();
                this.StatsCollectedcallback = new TopicStatsCollected(OnTopicStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    // Servers already in DictToken are neither announced again nor given a second
                    // task.
                    if (!DictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                    {
                        _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                        CreateTask(serverNode);
                    }
                }
            }
        }

        /// <summary>
        /// creates a polling collector of topic statistics for the given server node
        /// </summary>
        protected override void CreateTask(ServerNode serverNode)
        {
            // Takes no lock of its own; RegisterToken calls it while holding SynLock.
            if (this.DictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                return;
            }

            string id = serverNode.Address.IpAddress.ToString().ToLower();

            TopicStatsCollector collector = new TopicStatsCollector(serverNode, _clusterManager);
            collector.TaskId = "TopicStatsCollector" + id;
            collector.OnTopicStatsCollectedEvent += this.StatsCollectedcallback;

            _clusterManager.PollingManager.AddPollingTask(collector);
            this.DictToken.Add(id, collector);
        }

        /// <summary>
        /// Unregister
        /// </summary>
        private void UnRegisterToken()
        {
            lock (this.SynLock)
            {
                // Uses the base class's UnRegisterNodeHandler, then stops and forgets every
                // collector.
                base.UnRegisterNodeHandler();

                foreach (TopicStatsCollector collector in DictToken.Values)
                {
                    collector.OnTopicStatsCollectedEvent -= this.StatsCollectedcallback;
                    _clusterManager.PollingManager.RemovePollingTask(collector.TaskId);
                }
                DictToken.Clear();
                // With the callback cleared, a later RegisterToken builds a fresh delegate before
                // creating collectors.
                this.StatsCollectedcallback = null;
            }
        }

        /// <summary>
        /// register for cluster event handlers
        /// </summary>
        protected override void RegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        /// <summary>
        /// unregister for cluster event handlers
        /// </summary>
        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        /// <summary>
        /// Node event handlers
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Alachisoft.NCache.Common.Monitoring.Node node)
        {
            // Base handling runs first, then the receiver hears the same replica-aware name that
            // RegisterToken uses.
            base.OnNodeJoinedHandler(cluster, node);
            _statsReceiver.OnNodeJoinedHandler(((ServerNode)node).IsReplica ? node.Address.IpAddress.ToString() + " (replica)" : node.Address.IpAddress.ToString());
        }

        protected override void OnNodeLeftHandler(string cluster, Alachisoft.NCache.Common.Monitoring.Node node)
        {
            lock (this.SynLock)
            {
                // The direct cast throws InvalidCastException for a node that is not a ServerNode.
                ServerNode serverNode = (ServerNode)node;
                TopicStatsCollector collector = null;

                // An untracked server does not end the method here; the leave event and the
                // receiver notice still follow.
                if (DictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out collector))
                {
                    collector.OnTopicStatsCollectedEvent -= this.StatsCollectedcallback;
                    collector.Disposed = true;
                    _clusterManager.PollingManager.RemovePollingTask(collector.TaskId);
                    DictToken.Remove(serverNode.Address.IpAddress.ToString());
                }

                NodeEventArgs eventArgs = new NodeEventArgs();
                eventArgs.Node = serverNode;
                // The event is copied to a local before the null check, so the handler that was
                // checked is the one invoked.
                WidgetNodeLeft nodeLeft = EventClusterNodeLeft;
                if (nodeLeft != null) nodeLeft(this, eventArgs);
            }
            // Runs outside the lock, using the replica-aware name from the join.
            _statsReceiver.OnNodeLeftHandler(((ServerNode)node).IsReplica ? node.Address.IpAddress.ToString() + " (replica)" : node.Address.IpAddress.ToString());
        }
    }
}
