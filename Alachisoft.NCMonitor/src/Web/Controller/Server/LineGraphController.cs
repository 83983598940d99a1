/*
 * Drives web line graphs of performance counters by registering one stats subscription per counter
 * and server node with the shared CommonStatsCorrelator. RegisterToken resolves each configured
 * counter's instance name, then subscribes every known node; join and leave events add and remove
 * subscriptions afterwards. Tokens live in _dictToken under the counter name followed by the
 * address, with a "-replica" suffix for the second entry a replica can get, and UnRegisterToken
 * releases them all. Samples return through perfmonStatsCollectedcallback to
 * OnPerfmonStatsCollected, while _statsReceiver tracks node labels and supplies GetStats.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;

using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    public class LineGraphController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.LineGraphController
    {
        protected ClusterManager _clusterManager = null;
        /// <summary>
        /// Counters in this list are the only ones that get a separate replica subscription in
        /// CreateTask and a replica-keyed removal in OnNodeLeftHandler.
        /// </summary>
        static protected List<string> IncludedReplicaCounters = CounterUtil.GetReplicaCounters();

        internal WebStatsReceiver _statsReceiver;
        protected override event Components.Delegates.WidgetNodeLeft _eventClusterNodeLeft;

        /// <summary>
        /// Returns an empty list instead of failing when no receiver has been set.
        /// </summary>
        public override List<GraphEntry> GetStats()
        {
            if (_statsReceiver == null)
            {
                return [];
            }
            return _statsReceiver.GetStats();
        }

        #region IController Members

        public override void Initialize(IControllerArgument[] arguments)
        {
            // A null argument array leaves argumentConfig null; an array of another runtime type
            // throws InvalidCastException.
            argumentConfig = (ArgumentConfig[])arguments;
            if (argumentConfig == null)
                return;
        }


        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();

                // The callback is created before CreateTask because every registration passes it
                // to the correlator.
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(this.OnPerfmonStatsCollected);
                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    // Instance is set before any node is registered, since CreateTask passes
                    // argConfig.Instance to the correlator.
                    GetInstanceName(argConfig);

                    // Every counter is registered on every node, so the receiver hears about each
                    // node once per configured counter.
                    foreach (ServerNode serverNode in serverNodes)
                    {
                        _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                        CreateTask(serverNode, argConfig);
                    }
                }
            }
        }

        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
                {
                    // Each token is handed back to the correlator before the dictionary is
                    // cleared.
                    CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, _clusterManager);
                }
                _dictToken.Clear();
                perfmonStatsCollectedcallback = null;

            }
        }


        #endregion
        protected override void CreateTask(ServerNode serverNode, ArgumentConfig argConfig)
        {
            // The key is the counter name followed by the address; a hit means this address
            // already has this counter.
            if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
            {
                // Only a replica with a listed counter goes on; a repeated primary, or a replica
                // with an unlisted counter, adds nothing.
                if (!(serverNode.IsReplica && IncludedReplicaCounters.Contains(argConfig.Counter))) return;

                // node refers to the same object as serverNode, so the new Name is set on the
                // passed node; the dictionary key still comes from the address.
                ServerNode node = new ServerNode();
                node = serverNode;
                node.Name = serverNode.Address.IpAddress.ToString() + "-replica";
                // Example: counter C at address A already holds key "CA"; a replica at A then
                // registers under "CA-replica", and a later replica join finds that key and stops.
                if (!_dictToken.ContainsKey(argConfig.Counter + node.Address.IpAddress.ToString() + "-replica"))
                {
                    CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode,
                    argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, _clusterManager);
                    _dictToken.Add(argConfig.Counter + node.Address.IpAddress.ToString() + "-replica", token);
                }

            }
            else
            {
                // With no entry yet, the plain key is used, even when the first node seen at this
                // address is a replica.
                CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode,
                    argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, _clusterManager);
                _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
            }
        }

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

        /// <summary>
        /// The base class handles the join first, then the receiver learns the node's label.
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            base.OnNodeJoinedHandler(cluster, node);
            _statsReceiver.OnNodeJoinedHandler((((ServerNode)node).IsReplica) ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }


        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;
                // The receiver drops the label before any token is released.
                _statsReceiver.OnNodeLeftHandler((((ServerNode)node).IsReplica) ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());

                // For a replica, a counter not in IncludedReplicaCounters is skipped, and later
                // counters in argumentConfig are still processed.
                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    string key = argConfig.Counter + serverNode.Address.IpAddress.ToString();
                    if (serverNode.IsReplica)
                    {
                        if (IncludedReplicaCounters.Contains(argConfig.Counter))
                        {
                            key = argConfig.Counter + serverNode.Address.IpAddress.ToString() + "-replica";
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // For each counter that had a subscription, the token is released, the key
                    // removed and _eventClusterNodeLeft raised once with that counter's name.
                    if (_dictToken.ContainsKey(key) && _dictToken.TryGetValue(key, out CommonStatsCorrelator.RegisterationToken token))
                    {
                        CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, _clusterManager);
                        _dictToken.Remove(key);

                        NodeEventArgs args = new NodeEventArgs();
                        args.Node = serverNode;
                        args.Counter = argConfig.Counter;
                        _eventClusterNodeLeft?.Invoke(this, args);
                    }
                }
            }
        }

        protected virtual void GetInstanceName(ArgumentConfig argConfig)
        {
            // Default instance is the cluster's name; MemoryGraphController overrides this to keep
            // other names.
            argConfig.Instance = _clusterManager.Name;
        }
    }
}
