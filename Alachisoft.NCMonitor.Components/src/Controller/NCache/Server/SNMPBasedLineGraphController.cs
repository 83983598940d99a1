/*
 * Plots raw counter samples for every server node, subscribed under the JVCACHE runtime context
 * and handled by OnSNMPStatsCollected. Subscriptions are created per configured counter and server
 * and keyed in _dictToken by counter name plus IP. UnRegisterToken releases them all together, and
 * they are released per server when a non-replica server leaves. Registration, samples and
 * node-left handling run under _synLock.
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
    public class SNMPBasedLineGraphController : LineGraphController
    {
        protected override void RegisterToken()
        {
            lock (_synLock)            
            {
                RegisterNodeHandler();
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(OnSNMPStatsCollected);

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    // Blank instance names of NCache-category counters are replaced with the
                    // cluster name, written back into the shared ArgumentConfig.
                    if (argConfig.Category == Components.Util.Defines.NCACHE_CATEGORY && argConfig.Instance == "")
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
                // Node handlers come off first. Every stored token is then unregistered before the
                // map is cleared and the callback set to null.
                UnRegisterNodeHandler();

                foreach (CommonStatsCorrelator.RegisterationToken token in _dictToken.Values)
                {
                    CommonStatsCorrelator.Instance.UnregsiterForPerfmonStats(token, ClusterManager.Instance);
                }

                _dictToken.Clear();
                perfmonStatsCollectedcallback = null;
            }
        }

        protected void CreateTask(ServerNode serverNode, ArgumentConfig argConfig)
        {
            // Runs under the caller's lock. An existing counter-plus-IP key means the server is
            // already subscribed for that counter, so nothing is added.
            if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
                return;

            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, argConfig.Instance, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, RtContextValue.JVCACHE, ClusterManager.Instance);
            _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
        }

        public void OnSNMPStatsCollected(Node node, PerformanceStatistics stats)
        {
            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = stats.Name;
                // Values are plotted as received, with no scaling and no replica flag.
                args.Value = stats.Value;

                this.DrawPoint(args);
            }
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                // Replica nodes that leave are ignored. For any other server, each subscribed
                // counter is unregistered, its key removed, and a node-left event raised with the
                // node and counter name.
                if (serverNode.IsReplica)
                    return;

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    CommonStatsCorrelator.RegisterationToken token;
                    if (_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString())
                        && _dictToken.TryGetValue(argConfig.Counter + serverNode.Address.IpAddress.ToString(), out token))
                    {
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
