/*
 * Graphs client network use as a percentage of adapter bandwidth. RegisterToken, and later each
 * client connect, looks up the cache server at the client's IP and finds the adapter serving that
 * IP. It then registers one perfmon subscription per configured counter, keeping the tokens in
 * _dictToken so no client counter is subscribed twice. Samples arrive in
 * OnPerfmonNetworkStatsCollected, which only caches the Current Bandwidth counter per IP and turns
 * every other counter into a percentage of that cached value. All of this runs under _synLock,
 * which the handlers share with registration.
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

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Client
{
    public class NetworkGraphController : LineGraphController
    {

        /// <summary>
        /// Latest Current Bandwidth sample per node IP, read by every later traffic sample from
        /// that node.
        /// </summary>
        private Dictionary<string, float> _dictCurrentBandwidth = new Dictionary<string, float>();

        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                // Handlers are hooked and the callback assigned inside the lock. A connect handler
                // takes the same lock, so it waits until the callback it passes on has been set.
                RegisterNodeHandler();
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(OnPerfmonNetworkStatsCollected);

                foreach (ClientNode clientNode in clientNodes)
                {
                    // Clients with no cache server at their IP, or no adapter found for that IP,
                    // are skipped and get no subscriptions.
                    CacheServer cacheServer = ClusterManager.Instance.GetCacheServer(clientNode.Address.IpAddress.ToString());
                    if (cacheServer == null)
                        continue;

                    string nic = cacheServer.GetNICForIP(clientNode.Address.IpAddress.ToString(), null);
                    if (nic == null || nic.Trim().Length == 0)
                        continue;

                    // Rewrites the adapter name before it is used as the counter instance; for
                    // example, "Adapter #2" becomes "Adapter _2".
                    nic = nic.Replace('/', '_');
                    nic = nic.Replace('#', '_');

                    foreach (ArgumentConfig argConfig in argumentConfig)
                    {
                        // The key combines the client category, counter, IP and context, so the
                        // same counter on one IP is subscribed once per context.
                        if (!_dictToken.ContainsKey(dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, argConfig.Counter, clientNode.Address.IpAddress.ToString(), clientNode.ClientContext)))
                        {
                            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(clientNode, nic, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, clientNode.ClientContext, ClusterManager.Instance);
                            _dictToken.Add(dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, argConfig.Counter, clientNode.Address.IpAddress.ToString(), clientNode.ClientContext), token);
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
                    // Stores or overwrites the bandwidth and plots nothing for this sample.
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
                    // Traffic samples that arrive before any bandwidth is stored for this IP, or
                    // while it is zero, are dropped rather than plotted as an infinite or NaN
                    // value.
                    if (!_dictCurrentBandwidth.TryGetValue(node.Address.IpAddress.ToString(), out currentBandwidth)) return;

                    if (currentBandwidth == 0)
                        return;

                    GraphEventArgs args = new GraphEventArgs();
                    args.Node = node.Address.IpAddress.ToString();
                    args.Counter = stats.Name;
                    args.IfStatsSourceIP = _ifStatsSourceIp;
                    // Example: 1,250,000 bytes per second against a bandwidth of 100,000,000 gives
                    // 1,250,000 * 8 / 100,000,000 * 100 = 10.
                    args.Value = ((stats.Value * 8 / currentBandwidth) * 100);
                    EventDrawPoint?.Invoke(this, args);
                }
            }
        }

        protected override void OnClientConnectHandler(string cluster, Node cNode)
        {
            ClientNode cltNode = cNode as ClientNode;
            lock (_synLock)
            {
                // Repeats RegisterToken's lookup and registration steps for one newly connected
                // client. The key check stops an already subscribed client counter from being
                // registered again.
                CacheServer cacheServer = ClusterManager.Instance.GetCacheServer(cltNode.Address.IpAddress.ToString());
                if (cacheServer == null)
                    return;

                string nic = cacheServer.GetNICForIP(cltNode.Address.IpAddress.ToString(), null);
                if (nic == null)
                    return;

                if (nic.Trim().Length == 0)
                    return;

                nic = nic.Replace('/', '_');
                nic = nic.Replace('#', '_');

                foreach (ArgumentConfig argConfig in argumentConfig)
                {
                    if (!_dictToken.ContainsKey(dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, argConfig.Counter, cltNode.Address.IpAddress.ToString(), cltNode.ClientContext)))
                    {
                        CommonStatsCorrelator.RegisterationToken token =
                            CommonStatsCorrelator.Instance.RegisterForPerfmonStats(cltNode, nic, argConfig.Counter, argConfig.Category, perfmonStatsCollectedcallback, cltNode.ClientContext, ClusterManager.Instance);

                        _dictToken.Add(dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, argConfig.Counter, cltNode.Address.IpAddress.ToString(), cltNode.ClientContext), token);
                    }
                }
            }
        }
    }
}
