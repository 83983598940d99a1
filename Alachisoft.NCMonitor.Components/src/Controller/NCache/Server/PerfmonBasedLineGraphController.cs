/*
 * Plots raw NCache counter samples for every server node as line graph points. RegisterToken
 * creates one subscription per configured counter and server through CreateTask, keyed in
 * _dictToken by counter name plus IP, and UnRegisterToken releases all of them. When a non-replica
 * server leaves, its subscriptions are released and one node-left event is raised per released
 * counter. Registration, sample handling and node-left handling all run under _synLock.
 */
using System.Collections.Generic;


using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class PerfmonBasedLineGraphController : LineGraphController
    {
        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(OnPerfmonStatsCollected);

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    // A blank instance on an NCache-category counter is filled with the cluster
                    // name. This writes into the shared ArgumentConfig, so the filled name stays
                    // for later registrations.
                    if(argConfig.Category == Components.Util.Defines.NCACHE_CATEGORY && argConfig.Instance == "")
                    {
                        argConfig.Instance = ClusterManager.Instance.Name;
                    }

                    foreach (ServerNode serverNode in serverNodes)
                    {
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

                // Every stored token is unregistered before the dictionary is cleared and the
                // callback dropped, so a later RegisterToken starts from an empty set.
                foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
                {
                    CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, ClusterManager.Instance);
                }

                _dictToken.Clear();
                
                this.perfmonStatsCollectedcallback = null;
            }
        }

        protected void CreateTask(ServerNode serverNode, ArgumentConfig argConfig)
        {
            // Callers hold _synLock. An existing key makes the call a no-op, so registering the
            // same counter and server again adds no second subscription.
            if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
                return;

            // Subscriptions made here always use the NCACHE runtime context.
            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, RtContextValue.NCACHE, ClusterManager.Instance);
            _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
        }

        public override void OnPerfmonStatsCollected(Node node, PerformanceStatistics stats)
        {
            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = stats.Name;
                // The value is plotted unscaled. Only a ServerNode whose IsReplica is set gets the
                // replica flag.
                args.Value = stats.Value;
                ServerNode serverNode = node as ServerNode;
              
                if (serverNode != null && serverNode.IsReplica)
                {
                    args.IsReplica = true;
                }
                this.DrawPoint(args);
            }
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                // Replica nodes that leave are ignored, so their subscriptions stay in _dictToken.
                if (serverNode.IsReplica)
                    return;

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    CommonStatsCorrelator.RegisterationToken token;
                    if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString())
                        && _dictToken.TryGetValue(argConfig.Counter + serverNode.Address.IpAddress.ToString(), out token))
                    {
                        // Unregisters the token, removes its key, then raises the event, once for
                        // each counter that was subscribed for this server.
                        CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, ClusterManager.Instance);
                        _dictToken.Remove(argConfig.Counter + serverNode.Address.IpAddress.ToString());
                        NodeEventArgs args = new NodeEventArgs();
                        args.Node = serverNode;
                        args.Counter = argConfig.Counter;

                        RaiseClusterNodeLeftEvent(args);

                    }
                }
            }
        }

    }

}
