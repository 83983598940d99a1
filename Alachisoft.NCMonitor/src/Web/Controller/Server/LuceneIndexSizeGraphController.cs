/*
 * Drives web graphs of index-size counters with one correlator subscription per counter and server
 * node, kept in _dictToken under the counter name plus address. RegisterToken resolves instance
 * names and subscribes all known nodes, join and leave events keep the set current, and
 * UnRegisterToken releases every token. Replicas are handled without a list of allowed counters:
 * any counter gets a separate "-replica" entry once its address is registered, and a leaving
 * replica is matched by that key for every counter. Samples reach OnPerfmonStatsCollected through
 * perfmonStatsCollectedcallback, and _statsReceiver tracks node labels for GetStats.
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

using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    public class LuceneIndexSizeGraphController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.LuceneIndexSizeGraphController
    {
        protected ClusterManager _clusterManager = null;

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
                    // Instance must be resolved before registering, since CreateTask passes
                    // argConfig.Instance to the correlator.
                    GetInstanceName(argConfig);

                    foreach (ServerNode serverNode in serverNodes)
                    {
                        // The receiver is told about each node once per configured counter, with "
                        // (replica)" appended for replicas.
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
                // Each token is handed back to the correlator before the dictionary is cleared.
                foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
                {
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
                // Every counter qualifies for a replica entry here; a non-replica with an existing
                // key adds nothing.
                if (serverNode.IsReplica)
                {
                    ServerNode node = new ServerNode();
                    // node refers to the same object as serverNode, so the new Name is set on the
                    // passed node; the key still comes from the address.
                    node = serverNode;
                    node.Name = serverNode.Address.IpAddress.ToString() + "-replica";
                    // Example: counter C at address A already holds "CA"; a replica at A adds
                    // "CA-replica", and a later replica join finds that key and stops.
                    if (!_dictToken.ContainsKey(argConfig.Counter + node.Address.IpAddress.ToString() + "-replica"))
                    {
                        CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode,
                        argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, _clusterManager);
                        _dictToken.Add(argConfig.Counter + node.Address.IpAddress.ToString() + "-replica", token);
                    }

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

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            // The base class handles the join first, then the receiver learns the node's label.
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

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    string key = argConfig.Counter + serverNode.Address.IpAddress.ToString();
                    // A leaving replica is matched only by the "-replica" key, for every
                    // configured counter.
                    if (serverNode.IsReplica)
                    {
                        key = argConfig.Counter + serverNode.Address.IpAddress.ToString() + "-replica";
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
            // Default instance is the cluster's name.
            argConfig.Instance = _clusterManager.Name;
        }
    }
}
