/*
 * Plots each server's network traffic as a percentage of the bandwidth of the NIC that server uses
 * for the cluster. At start and on each node join, the server's cluster NIC is looked up and
 * turned into a perfmon instance name, and one token per configured counter is registered under
 * the key counter plus address. Every sample returns through OnPerfmonNetworkStatsCollected, where
 * "Current Bandwidth" readings update a per-address divisor and other counters are drawn against
 * it. The lock, token dictionary and receiver are inherited from LineGraphController, whose
 * UnRegisterToken releases the tokens made here.
 */
using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    /// <summary>
    /// Network graph: plots bandwidth use as a percentage of each server's cluster NIC "Current
    /// Bandwidth".
    /// </summary>
    public class NetworkGraphController : LineGraphController
    {
        /// <summary>
        /// Latest "Current Bandwidth" per address, used as the divisor for the other counters.
        /// </summary>
        Dictionary<string, float> _dictCurrentBandwidth = [];

        /// <summary>
        /// Replaces the inherited registration: the perfmon instance is the server's cluster NIC
        /// rather than the cluster name from GetInstanceName, and the counter loop runs inside the
        /// node loop.
        /// </summary>
        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();
                // Samples go to the network handler instead of the inherited
                // OnPerfmonStatsCollected, so every counter, bandwidth included, passes through
                // the percentage logic.
                perfmonStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.PerfStatsCollected(this.OnPerfmonNetworkStatsCollected);

                foreach (ServerNode serverNode in serverNodes)
                {
                    // A server the manager cannot resolve is skipped entirely, with no tokens and
                    // no receiver notice.
                    CacheServer cs = _clusterManager.GetCacheServer(serverNode.Address.IpAddress.ToString());
                    if (cs != null)
                    {
                        // Servers with no cluster NIC configured get no tokens and are not
                        // announced to the receiver.
                        var clusterNICOnly = cs.GetClusterNIC(_clusterManager.Name);
                        if (clusterNICOnly != null && clusterNICOnly.Trim().Length != 0)
                        {
                            // '/' and '#' in the NIC name become '_' before it is used as the
                            // perfmon instance.
                            clusterNICOnly = clusterNICOnly.Replace('/', '_');
                            clusterNICOnly = clusterNICOnly.Replace('#', '_');
                            foreach (Components.DOM.Controller.ArgumentConfig config in argumentConfig)
                            {
                                // Keys carry no replica suffix, so a replica that shares its
                                // address with an already registered node finds every key present
                                // and adds no tokens.
                                if (!_dictToken.ContainsKey(config.Counter + serverNode.Address.IpAddress.ToString()))
                                {
                                    CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, clusterNICOnly, config.Counter, config.Category, perfmonStatsCollectedcallback, config.CacheRuntimeContextValue, _clusterManager);
                                    _dictToken.Add(config.Counter + serverNode.Address.IpAddress.ToString(), token);
                                }
                            }

                            // The receiver hears of the node only after its tokens exist, and a
                            // replica is still labelled " (replica)" even when it added no tokens.
                            _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString()); 
                        }
                    }
                }
            }
        }

        public void OnPerfmonNetworkStatsCollected(Node node, Components.Model.PerfmonStats.PerformanceStatistics stats)
        {
            // This check comes before the bandwidth branch, so with no listener attached even
            // bandwidth readings are not stored, and drawing resumes only after a later bandwidth
            // reading.
            if (EventDrawPoint == null) return;


            lock (_synLock)
            {
                // Bandwidth samples are only stored, never drawn. Other counters are dropped until
                // a bandwidth reading has arrived for that address.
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
                    // The lookup is by address alone, so nodes on one address share a single
                    // divisor.
                    if (_dictCurrentBandwidth.TryGetValue(node.Address.IpAddress.ToString(), out float bandwidth))
                    {
                        // Skips drawing when bandwidth is zero, which avoids dividing by zero.
                        if (bandwidth == 0)
                        {
                            return;
                        }

                        GraphEventArgs args = new GraphEventArgs();
                        args.Node = node.Address.IpAddress.ToString();
                        args.Counter = stats.Name;
                        // Bytes are converted to bits and then to percent, e.g. 1,250,000 B/s × 8
                        // / 100,000,000 × 100 = 10.
                        args.Value = (double)(stats.Value * 8 / bandwidth * 100);
                        args.IfStatsSourceIP = this.IfStatsSourceIP;
                        EventDrawPoint(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// Does not call the base handler; it repeats RegisterToken's NIC lookup for the one
        /// joining node, so a node that joins later gets the same tokens.
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                // Exits without notifying the receiver when the server or its NIC cannot be
                // resolved.
                CacheServer cs = _clusterManager.GetCacheServer(serverNode.Address.IpAddress.ToString());
                if (cs == null)
                {
                    return;
                }
                var clusterNICOnly = cs.GetClusterNIC(_clusterManager.Name);
                if (clusterNICOnly == null)
                {
                    return;
                }
                if (clusterNICOnly.Trim().Length == 0)
                {
                    return;
                }
                clusterNICOnly = clusterNICOnly.Replace('/', '_');
                clusterNICOnly = clusterNICOnly.Replace('#', '_');
                foreach (Components.DOM.Controller.ArgumentConfig config in argumentConfig)
                {
                    // An existing key for this counter and address is left alone, so a repeated
                    // join does not register a second token.
                    if (!_dictToken.ContainsKey(config.Counter + serverNode.Address.IpAddress.ToString()))
                    {
                        CommonStatsCorrelator.RegisterationToken token = CommonStatsCorrelator.Instance.RegisterForPerfmonStats(serverNode, clusterNICOnly, config.Counter, config.Category, perfmonStatsCollectedcallback, config.CacheRuntimeContextValue, _clusterManager);
                        _dictToken.Add(config.Counter + serverNode.Address.IpAddress.ToString(), token);
                    }
                }
            }

            // Runs after the lock is released, and only when every early return above was passed.
            _statsReceiver.OnNodeJoinedHandler((((ServerNode)node).IsReplica) ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }
    }
}
