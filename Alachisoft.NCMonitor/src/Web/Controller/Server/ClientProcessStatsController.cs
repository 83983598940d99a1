using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using System;
using System.Collections.Generic;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Model.ClientProcessStats;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    public class ClientProcessStatsController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.ClientProcessStatsController
    {
        private ClusterManager _clusterManager;
        /// <summary>
        /// Receives node labels on join and leave; GetStats falls back to a new empty list while it
        /// is null.
        /// </summary>
        internal WebStatsReceiver _statsReceiver;
        #region controller API's
        /// <summary>
        /// Raised under _synLock from OnNodeLeftHandler, with the leaving node in NodeEventArgs.
        /// </summary>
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

        public override void Initialize(IControllerArgument[] arguments)
        {
            // Only an array whose runtime type is ArgumentConfig[] casts successfully; a null
            // argument yields a null argumentConfig.
            argumentConfig = (ArgumentConfig[])arguments;
        }

        #endregion controller API's


        #region Private Methods

        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
                // Created before the loop, since CreateTask subscribes it to each new collector.
                clientProcessStatsCollectedcallback = new Components.Delegates.ClientProcessStatsCollected(OnClientProcessStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    // Checking the dictionary first keeps an already tracked node from being
                    // reported to the receiver a second time.
                    if (!_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                    {
                        _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                        CreateTask(serverNode);
                    }
                }
            }
        }

        /// <summary>
        /// Removes node handlers, then detaches the callback from each collector.
        /// </summary>
        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                // Each collector also leaves the PollingManager by its TaskId. The dictionary is
                // then emptied and the callback set to null, so the next RegisterToken starts from
                // scratch.
                foreach (ClientProcessStatsCollector token in _dictToken.Values)
                {
                    token.OnClientProcessStatsCollectedEvent -= clientProcessStatsCollectedcallback;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                }
                _dictToken.Clear();
                clientProcessStatsCollectedcallback = null;
            }
        }

        protected override void CreateTask(ServerNode serverNode)
        {
            if (_dictToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
                return;
       
            string id = serverNode.Address.IpAddress.ToString().ToLower();
            var tokenStatsCollector = new ClientProcessStatsCollector(serverNode , _clusterManager);

            tokenStatsCollector.TaskId = "ClientProcessStatsCollector" + id;

            tokenStatsCollector.OnClientProcessStatsCollectedEvent += clientProcessStatsCollectedcallback;

            _clusterManager.PollingManager.AddPollingTask(tokenStatsCollector);

            _dictToken.Add(id, tokenStatsCollector);
        }

        #endregion

        protected override void RegisterNodeHandler()
        {
            // UnRegisterNodeHandler must pass these same delegate instances to -= for the removal
            // to work.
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
            // The cast throws InvalidCastException if the node is not a ServerNode.
            _statsReceiver.OnNodeJoinedHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }
      

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = node as ServerNode;
                ClientProcessStatsCollector token;
                // When a collector is found, it is detached, marked Disposed, removed from polling
                // and dropped from the dictionary, all under the lock, so RegisterToken and
                // UnRegisterToken cannot interleave with it.
                if (_dictToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out token))
                {
                    token.OnClientProcessStatsCollectedEvent -= clientProcessStatsCollectedcallback;
                    token.Disposed = true;
                    _clusterManager.PollingManager.RemovePollingTask(token.TaskId);
                    _dictToken.Remove(serverNode.Address.IpAddress.ToString());
                }
                NodeEventArgs args = new NodeEventArgs();
                args.Node = serverNode;
                // Raised whether or not the node had a collector.
                _eventClusterNodeLeft?.Invoke(this, args);
            }

            // The receiver is told after the lock is released, using the same label format as on
            // join.
            _statsReceiver.OnNodeLeftHandler(((ServerNode)node).IsReplica ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }

        #endregion
    }
}
