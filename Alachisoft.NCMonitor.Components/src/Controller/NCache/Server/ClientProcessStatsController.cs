/*
 * Relays per-node client process statistics from polling collectors to client-process widgets.
 * Registering the first widget starts one ClientProcessStatsCollector per server node, keyed by
 * address, and unregistering the last one stops them all. While polling runs, nodes joining or
 * leaving the cluster add or remove a collector. Each collected list is forwarded, tagged with the
 * node address, to the subscribed widgets. Collector bookkeeping and event raising happen under
 * _synLock.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.ClientProcessStats;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class ClientProcessStatsController : NCacheServerController
    {
        /// <summary>
        /// One delegate instance shared by every collector, so the same reference can later be
        /// removed with -=.
        /// </summary>
        protected ClientProcessStatsCollected clientProcessStatsCollectedcallback;
        protected event ClientProcessStatsDetails _eventClientProcessStats;
        
        /// <summary>
        /// Private accessor over _eventClientProcessStats; whether that backing field is null
        /// decides when polling starts and stops.
        /// </summary>
        private event ClientProcessStatsDetails OnClientProcessStats
        {
            add
            {
                this._eventClientProcessStats += value;
            }

            remove
            {
                this._eventClientProcessStats -= value;
            }
        }
        protected virtual event WidgetNodeLeft _eventClusterNodeLeft;
        private event WidgetNodeLeft OnClusterNodeLeft
        {
            add
            {
                this._eventClusterNodeLeft += value;
            }

            remove
            {
                this._eventClusterNodeLeft -= value;
            }
        }
        
        /// <summary>
        /// Guards _dictToken, the callback field and event raising across polling callbacks and
        /// node membership handlers.
        /// </summary>
        protected object _synLock = new object();

        /// <summary>
        /// Collectors by node address text, lowercased on add; one entry per polled node.
        /// </summary>
        protected Dictionary<string, ClientProcessStatsCollector> _dictToken = new Dictionary<string, ClientProcessStatsCollector>();

        public override void RegisterView(IWidget widget)
        {
            if (widget is IClientProcessStatsWidget)
            {
                var controlWidget = widget as IClientProcessStatsWidget;

                // Only the first subscriber starts polling; later widgets share the collectors
                // already running.
                if (this._eventClientProcessStats == null)
                { 
                    RegisterToken();
                }

                this.OnClientProcessStats += controlWidget.OnClientProcessStats;
                
               
                if (controlWidget.OnNodeLeft != null)
                    this.OnClusterNodeLeft += controlWidget.OnNodeLeft;
            }
        }

        public override void UnRegisterView(IWidget widget)
        {
            if (widget is IClientProcessStatsWidget)
            {
                var controlWidget = widget as IClientProcessStatsWidget;

                this.OnClientProcessStats -= controlWidget.OnClientProcessStats;

                // Checked after removal: once the last widget has gone the delegate is null, and
                // every collector is stopped.
                if (this._eventClientProcessStats == null)
                {
                    UnRegisterToken();
                }

                if (controlWidget.OnNodeLeft != null)
                    this.OnClusterNodeLeft -= controlWidget.OnNodeLeft;
            }
        }

        protected virtual void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();

                // Created before the tasks because CreateTask subscribes each new collector to
                // this field.
                clientProcessStatsCollectedcallback = new ClientProcessStatsCollected(OnClientProcessStatsCollected);

                foreach (var node in this.serverNodes)
                {
                    if (!_dictToken.ContainsKey(node.Address.IpAddress.ToString()))
                    {
                        CreateTask(node);
                    }
                }
            }
        }

        protected virtual void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();

                foreach (var clientProcessStatsCollector in _dictToken.Values)
                {
                    clientProcessStatsCollector.OnClientProcessStatsCollectedEvent -= clientProcessStatsCollectedcallback;
                    ClusterManager.Instance.PollingManager.RemovePollingTask(clientProcessStatsCollector.TaskId);
                }

                _dictToken.Clear();
                // Cleared so a later RegisterToken builds a fresh delegate.
                clientProcessStatsCollectedcallback = null;
            }
        }

        public virtual void OnClientProcessStatsCollected(ServerNode node, List<ClientProcessStats> clientProcessStats)
        {
            // Returns before locking when no widget listens or the collector produced no list; an
            // empty list is still forwarded.
            if (this._eventClientProcessStats == null)
            {
                return;
            }
            if (clientProcessStats == null)
            {
                return;
            }
            lock (_synLock)
            {
                ClientProcessStatsEventArgs e = new ClientProcessStatsEventArgs();
                e.Node = node.Address.IpAddress.ToString();
                // The list is passed by reference, not copied, so widgets receive the collector's
                // own instance.
                e.ClientProcessStatsList = clientProcessStats;
                // Null-conditional because the last widget can unsubscribe between the check above
                // and the lock.
                this._eventClientProcessStats?.Invoke(this, e);
            }
        }

        protected virtual void CreateTask(ServerNode serverNode)
        {

            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                return;
            }

            ClientProcessStatsCollector clientProcessStatsCollector;
            string address = serverNode.Address.IpAddress.ToString();
            address = address.ToLower();

            clientProcessStatsCollector = new ClientProcessStatsCollector(serverNode, ClusterManager.Instance);
          
            // The id is the prefix followed by the lowercased address, and it is the value later
            // given to RemovePollingTask.
            clientProcessStatsCollector.TaskId = "ClientProcessStatsCollector" + address;

            clientProcessStatsCollector.OnClientProcessStatsCollectedEvent += clientProcessStatsCollectedcallback;
            ClusterManager.Instance.PollingManager.AddPollingTask(clientProcessStatsCollector);
            _dictToken.Add(address, clientProcessStatsCollector);
        }

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                // Joining nodes go through CreateTask, so a node that is already being polled does
                // not get a second collector.
                CreateTask(serverNode);
            }
        }
        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                ClientProcessStatsCollector clientProcessStatsCollector;
                if (this._dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out clientProcessStatsCollector))
                {
                    clientProcessStatsCollector.OnClientProcessStatsCollectedEvent -= clientProcessStatsCollectedcallback;
                    // The collector is unhooked, flagged disposed and dropped from polling before
                    // its dictionary entry goes, so its later events no longer reach this
                    // controller's callback.
                    clientProcessStatsCollector.Disposed = true;
                    ClusterManager.Instance.PollingManager.RemovePollingTask(clientProcessStatsCollector.TaskId);
                    this._dictToken.Remove(serverNode.Address.IpAddress.ToString());
                }

                NodeEventArgs nodeEventArgs = new NodeEventArgs();
                nodeEventArgs.Node = serverNode;

                // Raised whether or not a collector was found for the node.
                this._eventClusterNodeLeft?.Invoke(this, nodeEventArgs);
            }
        }
    }
}
