/*
 * Polls one server node for its CPU usage percentage and raises OnCPUStatsCollectedEvent with the
 * node and the value. On each poll a shared correlator setting decides whether the node's cache
 * server is addressed by IP or by host name. The given cluster manager is then asked for that
 * server. Any failure is swallowed inside CollectStats.
 */
using System;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Model.Management;
using System.Net;

namespace Alachisoft.NCMonitor.Components.Model.CPUUsage
{
    public class CPUUsageCollector : PollableStatsCollectorBase
    {
        public event CPUStatsCollected OnCPUStatsCollectedEvent
        {
            add
            {
                _cpuStatsCollectedEvent += value;
            }
            remove
            {
                _cpuStatsCollectedEvent -= value;
            }
        }
        protected event CPUStatsCollected _cpuStatsCollectedEvent;
        private ClusterManager _clusterManager;
        private string _clusterid;
        private ServerNode _node;
        /// <summary>
        /// Private and only ever set, never cleared, so after the first logged error all later
        /// errors stay silent.
        /// </summary>
        private bool exceptionOccured;

        public CPUUsageCollector(ServerNode node, ClusterManager clusterManager)
        {
            this._clusterManager = clusterManager;

            _clusterid = clusterManager.Name;
            _node = node;
            this.TaskId = "CPUUsageCollector";
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    string nodeAddress = null;
                    if(CommonStatsCorrelator .Instance.IfSourceIP)
                    {
                        nodeAddress = _node.Address.IpAddress.ToString();
                    }else
                    {
                        // Reverse DNS lookup of the node's IP. If it cannot resolve, the exception
                        // lands in the catch below and this poll is skipped.
                        IPHostEntry hostEntry = Dns.GetHostEntry(_node.Address.IpAddress);
                        nodeAddress = hostEntry.HostName;
                    }
                	var cpuUsage = _clusterManager.GetCacheServer(nodeAddress).GetPercentageCPUUsage();
                    // The usage is nullable, and a poll with no value raises nothing.
                    if (cpuUsage.HasValue && _cpuStatsCollectedEvent != null)
                    {
                      _cpuStatsCollectedEvent(_node,(double)cpuUsage);
                    }
                }
            }
            catch (Exception e)
            {
                if (!exceptionOccured)
                {
                    ErrorLogger.WriteToLog(e);
                    exceptionOccured = true;
                }
            }
        }
    }
}
