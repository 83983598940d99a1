/*
 * Graphs each server's network traffic as a percentage of its cluster adapter's bandwidth.
 * RegisterToken subscribes the configured counters for every server at start, and
 * OnNodeJoinedHandler does the same for each server that joins later. Both find the server's
 * cluster adapter and keep tokens in _dictToken, keyed by counter name plus IP.
 * OnPerfmonNetworkStatsCollected caches the Current Bandwidth sample per IP and converts every
 * other sample against it. All of this work runs under _synLock, which is shared with the base
 * controller.
 */
using System;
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
    public class NetworkGraphController : LineGraphController
    {
        /// <summary>
        /// Latest Current Bandwidth sample per server IP. Traffic samples for an IP are dropped
        /// until one has been stored.
        /// </summary>
        private Dictionary<string, float> _dictCurrentBandwidth = new Dictionary<string, float>();      

        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                // Node handlers are hooked and the callback assigned under the lock, so a join
                // handled meanwhile waits and then finds the callback set.
                RegisterNodeHandler();
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(OnPerfmonNetworkStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    CacheServer cacheServer = ClusterManager.Instance.GetCacheServer(serverNode.Address.IpAddress.ToString());
                    if (cacheServer == null)
                        continue;

                    // Servers with no cache server object, or with a blank cluster adapter name,
                    // get no subscriptions.
                    string nic = cacheServer.GetClusterNIC(null);
                    if (nic == null || nic.Trim().Length == 0)
                        continue;

                    nic = nic.Replace('/', '_');
                    nic = nic.Replace('#', '_');

                    foreach (ArgumentConfig argConfig in argumentConfig)
                    {
                        if (!_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
                        {
                            // The runtime context comes from each counter's configuration rather
                            // than from the node.
                            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, nic, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, ClusterManager.Instance);
                            _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
                        }
                    }
                }
            }
        }

        public void OnPerfmonNetworkStatsCollected(Node node, PerformanceStatistics stats)
        {
            if (EventDrawPoint == null) return;

            lock (_synLock)
            {
                //Calculate bandwidth of network interface using
                //following formula: BytesPerSeconds * 8 * 100 / CurrentBandWidth
                if (stats.Name == "Current Bandwidth")
                {
                    if (!_dictCurrentBandwidth.ContainsKey(node.Address.IpAddress.ToString()))
                    {
                        _dictCurrentBandwidth.Add(node.Address.IpAddress.ToString(), stats.Value);
                    }
                    else
                    {
                        _dictCurrentBandwidth[node.Address.IpAddress.ToString()] = stats.Value;
                    }
                    return;
                }
                else
                {
                    float currentBandwidth;
                    if (!_dictCurrentBandwidth.TryGetValue(node.Address.IpAddress.ToString(), out currentBandwidth)) return;

                    // A zero bandwidth would divide to an infinite or NaN value, so the sample is
                    // skipped.
                    if (currentBandwidth == 0)
                        return;

                    GraphEventArgs args = new GraphEventArgs();
                    args.Node = node.Address.IpAddress.ToString();
                    args.Counter = stats.Name;
                    // Example: 500,000 bytes per second against a bandwidth of 1,000,000,000 gives
                    // 500,000 * 8 / 1,000,000,000 * 100 = 0.4.
                    args.Value = ((stats.Value * 8 / currentBandwidth) * 100);
                    args.IfStatsSourceIP = IfStatsSourceIP;
                    EventDrawPoint?.Invoke(this, args);
                }
            }
        }

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                // The joined node is cast directly, so this handler expects only ServerNode
                // instances.
                ServerNode serverNode = (ServerNode)node;
                CacheServer cacheServer = ClusterManager.Instance.GetCacheServer(serverNode.Address.IpAddress.ToString());
                if (cacheServer == null)
                    return;

                // Uses the same adapter lookup and blank-name checks as RegisterToken. The key
                // test skips counters already subscribed for this IP.
                string nic = cacheServer.GetClusterNIC(null);
                if (nic == null)
                    return;

                if (nic.Trim().Length == 0)
                    return;

                nic = nic.Replace('/', '_');
                nic = nic.Replace('#', '_');

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    if (!_dictToken.ContainsKey(argConfig.Counter + serverNode.Address.IpAddress.ToString()))
                    {
                        CommonStatsCorrelator.RegisterationToken token =
                            CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, nic, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, argConfig.CacheRuntimeContextValue, ClusterManager.Instance);

                        _dictToken.Add(argConfig.Counter + serverNode.Address.IpAddress.ToString(), token);
                    }
                }
            }
        }
    }
}
