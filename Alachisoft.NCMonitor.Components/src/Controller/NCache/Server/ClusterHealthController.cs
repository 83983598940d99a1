/*
 * Feeds cluster health snapshots from per-node collectors to cluster-health widgets. The first
 * widget to register starts one ClusterHealthStatsCollector per server node, built with the
 * cluster's name and keyed by node address; removing the last widget stops them all. Joined nodes
 * get a collector. Departed nodes lose theirs through RemoveTask, which also tells widgets that
 * the node left. Collected ClusterHealthEventArgs reach widgets unwrapped as they arrive, and
 * bookkeeping and event raising are serialized on _synLock.
 */
using System.Collections.Generic;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class ClusterHealthController : NCacheServerController
    {
        /// <summary>
        /// Shared callback subscribed to every collector; the same instance is needed to detach
        /// them later.
        /// </summary>
        protected ClusterHealthStatsCollected eventClusterHealthStatsCollectedcallback;
        private event ClusterHealthDetails _eventClusterHealthDetails;
        private event ClusterHealthDetails OnClusterHealthDetails
        {
            add
            {
                this._eventClusterHealthDetails += value;
            }

            remove
            {
                this._eventClusterHealthDetails -= value;
            }
        }

        /// <summary>
        /// Raw delegate for inspection; null when no widget is subscribed.
        /// </summary>
        protected ClusterHealthDetails EventClusterHealthDetails
        {
            get { return this._eventClusterHealthDetails; }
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
        /// Widgets' node-removed handlers are gathered here on registration and dropped on
        /// unregistration.
        /// </summary>
        private event WidgetNodeRemoved _eventClusterNodeRemoved;

        private event WidgetNodeRemoved OnClusterNodeRemoved
        {
            add
            {
                this._eventClusterNodeRemoved += value;
            }

            remove
            {
                this._eventClusterNodeRemoved -= value;
            }
        }

        /// <summary>
        /// Serializes widget unregistration, node membership changes and health-event delivery.
        /// </summary>
        protected object _synLock = new object();

        /// <summary>
        /// Running collectors keyed by node address text, used to avoid duplicate polling and to
        /// find the collector to stop.
        /// </summary>
        protected Dictionary<string, ClusterHealthStatsCollector> _dictToken = new Dictionary<string, ClusterHealthStatsCollector>();

        public override void RegisterView(IWidget widget)
        {
            if (widget is IClusterHealthWidget)
            {
                var controlWidget = widget as IClusterHealthWidget;                
                                
                // Only the first widget starts polling; RegisterView itself takes no lock, but
                // RegisterToken does.
                if(this._eventClusterHealthDetails == null)
                {
                    RegisterToken();                    
                }

                this.OnClusterHealthDetails += controlWidget.OnClusterHealthDetails;

                if (controlWidget.OnNodeLeft != null)
                    this.OnClusterNodeLeft += controlWidget.OnNodeLeft;

                if (controlWidget.OnNodeRemoved != null)
                    OnClusterNodeRemoved += controlWidget.OnNodeRemoved;
            }
        }

        public override void UnRegisterView(IWidget widget)
        {
            // The lock is held across the whole unregistration; UnRegisterToken takes the same
            // lock again, which Monitor allows for the owning thread.
            lock (_synLock)
            {
                if (widget is IClusterHealthWidget)
                {
                    var controlWidget = widget as IClusterHealthWidget;

                    this.OnClusterHealthDetails -= controlWidget.OnClusterHealthDetails;

                    // Evaluated after this widget's handler is removed, so polling stops once no
                    // health handler remains.
                    if (this._eventClusterHealthDetails == null)
                    {
                        UnRegisterToken();
                    }

                    if (controlWidget.OnNodeLeft != null)
                        this.OnClusterNodeLeft -= controlWidget.OnNodeLeft;

                    if (controlWidget.OnNodeRemoved != null)
                        this.OnClusterNodeRemoved -= controlWidget.OnNodeRemoved;
                }
            }
        }

        protected virtual void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
            
                // Must be set before the loop because CreateTask subscribes each collector to this
                // field.
                eventClusterHealthStatsCollectedcallback = new ClusterHealthStatsCollected(OnClusterHealthStatsCollected);

                foreach (var node in this.serverNodes)
                {
                    CreateTask(node);
                }
            }
        }

        protected virtual void CreateTask(ServerNode serverNode)
        {
            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                return;
            }

            ClusterHealthStatsCollector clusterHealthStatsCollector;
            string address = serverNode.Address.IpAddress.ToString();
            // The collector receives the cluster name from ClusterManager, not the manager itself.
            clusterHealthStatsCollector = new ClusterHealthStatsCollector(serverNode, ClusterManager.Instance.Name);
                        
            // The task id is the prefix plus the address text as is, and is the key later passed
            // to RemovePollingTask.
            clusterHealthStatsCollector.TaskId = "ClusterHealthStatsCollector" + address;

            clusterHealthStatsCollector.OnClusterHealthStatsUpdateEvent += eventClusterHealthStatsCollectedcallback;
            ClusterManager.Instance.PollingManager.AddPollingTask(clusterHealthStatsCollector);            
            _dictToken.Add(address, clusterHealthStatsCollector);
        }

        protected virtual void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
            
                foreach (var clusterHealthStatsCollector in _dictToken.Values)
                {
                    clusterHealthStatsCollector.OnClusterHealthStatsUpdateEvent -= eventClusterHealthStatsCollectedcallback;
                    ClusterManager.Instance.PollingManager.RemovePollingTask(clusterHealthStatsCollector.TaskId);
                }
                // Cleared together with the callback, so a new RegisterToken rebuilds both.
                _dictToken.Clear();
                eventClusterHealthStatsCollectedcallback = null;
            }
        }
        public virtual void OnClusterHealthStatsCollected(ClusterHealthEventArgs args)
        {
            // Skips the lock and all work when nobody listens or the collector sent no args.
            if (this._eventClusterHealthDetails == null)
            {
                return;
            }
            if (args == null)
            {
                return;
            }
            lock (_synLock)
            {
                // Args from the collector are forwarded as is; the null-conditional covers a
                // widget unsubscribing between the check and the lock.
                this._eventClusterHealthDetails?.Invoke(this, args);
            }            
        }

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;               
                                
                // CreateTask's address check keeps a rejoining or already-polled node to one
                // collector.
                CreateTask(serverNode);                
            }
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;
                // Departed nodes are handled through RemoveTask, which subclasses can override.
                RemoveTask(serverNode);
            }
        }

        /// <summary>
        /// Runs under the lock taken by OnNodeLeftHandler and does not lock on its own while
        /// changing _dictToken.
        /// </summary>
        protected virtual void RemoveTask(ServerNode serverNode)
        {
            ClusterHealthStatsCollector clusterHealthStatsCollector;
         
            if (this._dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out clusterHealthStatsCollector))
            {
                clusterHealthStatsCollector.Disposed = true;
                clusterHealthStatsCollector.OnClusterHealthStatsUpdateEvent -= eventClusterHealthStatsCollectedcallback;                                
                ClusterManager.Instance.PollingManager.RemovePollingTask(clusterHealthStatsCollector.TaskId);
                this._dictToken.Remove(serverNode.Address.IpAddress.ToString());
            }

            // Widgets are told the node left even if no collector existed for its address.
            NodeEventArgs nodeEventArgs = new NodeEventArgs();
            nodeEventArgs.Node = serverNode;

            this._eventClusterNodeLeft?.Invoke(this, nodeEventArgs);
        }
    }
}
