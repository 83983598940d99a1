/*
 * Plots client network usage as a percentage of link bandwidth for the web monitor. RegisterToken
 * and the connect handler find the network interface that the client's IP maps to on a cache
 * server. They register each configured counter against that interface name and announce the node
 * to the WebStatsReceiver. Samples then arrive at OnPerfmonNetworkStatsCollected, which keeps the
 * latest "Current Bandwidth" per IP and uses it to scale every other counter. Disconnects and
 * GetStats are handled by the base web line graph controller.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Web.Controller.Client
{
    public class NetworkGraphController : LineGraphController
    {
        /// <summary>
        /// Holds the latest Current Bandwidth sample per client IP string; it is read and written
        /// only under _synLock.
        /// </summary>
        Dictionary<string, float> _dictCurrentBandwidth = new Dictionary<string, float>();

        /// <summary>
        /// registers client related delegates
        /// </summary>
        protected override void RegisterToken()
        {

            lock (_synLock)
            {
                this.RegisterNodeHandler();
                // Binds the network handler instead of OnPerfmonStatsCollected, so samples from
                // these tokens skip the base drawing path.
                this.perfmonStatsCollectedcallback = new PerfStatsCollected(OnPerfmonNetworkStatsCollected);

                foreach (ClientNode node in clientNodes)
                {
                    // A client with no cache server for its IP, or a null or blank NIC name, is
                    // skipped and never announced to the receiver.
                    CacheServer cacheServer = this._clusterManager.GetCacheServer(node.Address.IpAddress.ToString());
                    if (cacheServer == null)
                    {
                        continue;
                    }

                    string nic = cacheServer.GetNICForIP(node.Address.IpAddress.ToString(), null);
                    if (nic == null)
                    {
                        continue;
                    }

                    if (nic.Trim().Length == 0)
                    {
                        continue;
                    }

                    //PATCH: perf lib is not recognizing the nic with '/' in its name

                    nic = nic.Replace('/', '_');
                    //PATCH: perfmon replaces the '#' sign in its instances char used for counters so we replace with inderscore

                    nic = nic.Replace('#', '_');

                    foreach (ArgumentConfig config in this.argumentConfig)
                    {
                        if (!this._dictToken.ContainsKey(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, node.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)))
                        {
                            // The perfmon instance is the cleaned NIC name, not config.Instance.
                            CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(node, nic, config.Counter, config.Category, this.perfmonStatsCollectedcallback, Alachisoft.NCache.Common.RtContextValue.NCACHEWEB,_clusterManager);
                            this._dictToken.Add(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, node.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB), token);
                        }
                    }

                    // Announced once per node after its counters are handled, even if every token
                    // already existed.
                    _statsReceiver.OnNodeJoinedHandler(node.Address.IpAddress.ToString());
                }
            }
        }

        /// <summary>
        /// listens to perfstats on client side
        /// </summary>
        public void OnPerfmonNetworkStatsCollected(Node node, PerformanceStatistics stats)
        {

            if (EventDrawPoint == null)
            {
                return;
            }

            lock (this._synLock)
            {
                // Bandwidth samples only refresh the stored value; they draw nothing.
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
                }
                else
                {
                    float bandwidth = 0;

                    // Until a bandwidth sample has arrived for this IP, all other counters from it
                    // are discarded.
                    if (!_dictCurrentBandwidth.TryGetValue(node.Address.IpAddress.ToString(), out bandwidth))
                    {
                        return;
                    }

                    GraphEventArgs e = new GraphEventArgs();
                    e.Node = node.Address.IpAddress.ToString();
                    e.Counter = stats.Name;
                    // The source-IP flag comes from the inherited _ifStatsSourceIp, whereas the
                    // memory graph always sets it true.
                    e.IfStatsSourceIP = _ifStatsSourceIp;
                    // Value times 8, divided by the stored bandwidth, times 100; e.g. a sample of
                    // 1,250,000 against a bandwidth of 100,000,000 gives 10,000,000 / 100,000,000
                    // × 100 = 10.
                    e.Value = ((stats.Value * 8.0f) / bandwidth) * 100;
                    EventDrawPoint(this, e);
                }
            }
        }


        /// <summary>
        /// listens to a client connect event
        /// </summary>
        protected override void OnClientConnectHandler(string cluster, Node cNode)
        {
            ClientNode clientNode = cNode as ClientNode;
            lock (this._synLock)
            {
                // Uses the same lookup as RegisterToken: with no cache server or a blank NIC, the
                // client is neither registered nor announced.
                CacheServer cacheServer = this._clusterManager.GetCacheServer(clientNode.Address.IpAddress.ToString());
                if (cacheServer == null)
                {
                    return;
                }

                string nic = cacheServer.GetNICForIP(clientNode.Address.IpAddress.ToString(), null);
                if (nic == null)
                {
                    return;
                }

                if (nic.Trim().Length == 0)
                {
                    return;
                }

                //PATCH: perf lib is not recognizing the nic with '/' in its name
                nic = nic.Replace('/', '_');
                //PATCH: perfmon replaces the '#' sign in its instances char used for counters so we replace with inderscore
                nic = nic.Replace('#', '_');

                foreach (ArgumentConfig config in this.argumentConfig)
                {
                    if (!this._dictToken.ContainsKey(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB)))
                    {
                        CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(clientNode, nic, config.Counter, config.Category, this.perfmonStatsCollectedcallback, Alachisoft.NCache.Common.RtContextValue.NCACHEWEB,_clusterManager);
                        // Here both the check and the add use NCACHEWEB, as RegisterToken and
                        // the disconnect handler do.
                        this._dictToken.Add(this.dictToken(Components.Util.Defines.NCACHE_CLIENT_CATEGORY, config.Counter, clientNode.Address.IpAddress.ToString(), Alachisoft.NCache.Common.RtContextValue.NCACHEWEB), token);
                    }
                }

                // Unlike the base handler, the announcement runs inside the lock and only once a
                // NIC was found.
                _statsReceiver.OnNodeJoinedHandler(clientNode.Address.IpAddress.ToString());
            }
        }

       
    }
}
