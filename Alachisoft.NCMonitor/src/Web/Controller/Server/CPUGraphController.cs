/*
 * Feeds per-node CPU usage to a web graph by running one polling collector per server address.
 * RegisterToken subscribes to cluster join and leave events and creates a collector for each node
 * already in serverNodes. Later joins add collectors and leaves remove them, all under _synLock
 * and keyed by address in _dictCPUUsageToken. Each collector reports through
 * cpuStatsCollectedcallback into OnWebCPUStatsCollected, which raises EventDrawPoint, while
 * _statsReceiver is told which node labels exist and supplies GetStats.
 */
using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.DOM.Controller;
using Alachisoft.NCMonitor.Components.Model.CPUUsage;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Web.Controller.Server
{
    internal class CPUGraphController : Alachisoft.NCMonitor.Components.Controller.NCache.Server.CPUGraphController
    {
        private ClusterManager _clusterManager = null;

        private WebStatsReceiver _statsReceiver;

        /// <summary>
        /// Returns an empty list instead of failing when no receiver has been set; otherwise the
        /// receiver supplies the entries.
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
            // The cast succeeds for null or for an array whose runtime type is ArgumentConfig[];
            // any other array type throws InvalidCastException.
            argumentConfig = (ArgumentConfig[])arguments;
            if (argumentConfig == null)
                return;
        }

        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();

                // The callback must exist before CreateTask runs, because each new collector
                // subscribes to it; subscribing a null delegate would attach nothing.
                cpuStatsCollectedcallback = new Alachisoft.NCMonitor.Components.Delegates.CPUStatsCollected(this.OnWebCPUStatsCollected);
                foreach (ServerNode serverNode in serverNodes)
                {
                    // Replicas are announced to the receiver as the address plus " (replica)",
                    // primaries as the bare address.
                    _statsReceiver.OnNodeJoinedHandler(serverNode.IsReplica ? serverNode.Address.IpAddress.ToString() + " (replica)" : serverNode.Address.IpAddress.ToString());
                    CreateTask(serverNode);
                }
            }
        }

        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();
                foreach (CPUUsageCollector serverNodeStats in _dictCPUUsageToken.Values)
                {

                    // Each collector is detached from the callback and taken off polling before
                    // the dictionary is cleared, so the polling manager stops running it.
                    serverNodeStats.OnCPUStatsCollectedEvent -= cpuStatsCollectedcallback;
                    _clusterManager.PollingManager.RemovePollingTask(serverNodeStats.TaskId);
                }
                _dictCPUUsageToken.Clear();
                cpuStatsCollectedcallback = null;

            }
        }


        #endregion
        protected override void CreateTask(ServerNode serverNode)
        {
            // A node whose address already has a collector is skipped, so a node seen both in
            // serverNodes and in a join event gets a single task.
            if (_dictCPUUsageToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                return;
            }
            CPUUsageCollector CPUUsageStatsCollector;
            string key = serverNode.Address.IpAddress.ToString();
            key = key.ToLower();

            CPUUsageStatsCollector = new CPUUsageCollector(serverNode, _clusterManager);
            // The task id is a fixed prefix followed by the lowercased address, which gives each
            // node's polling task its own id.
            CPUUsageStatsCollector.TaskId = "CPUUsageCollector" + key;

            CPUUsageStatsCollector.OnCPUStatsCollectedEvent += cpuStatsCollectedcallback;
            _clusterManager.PollingManager.AddPollingTask(CPUUsageStatsCollector);

            _dictCPUUsageToken.Add(key, CPUUsageStatsCollector);

        }

        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                CreateTask(serverNode);

                // The label follows the same replica suffix rule used in RegisterToken.
                _statsReceiver.OnNodeJoinedHandler((((ServerNode)node).IsReplica) ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
            }
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;
                // A leaving replica only updates the receiver's replica label; collectors are
                // keyed by the bare address, so the collector at that address stays in place.
                if (serverNode.IsReplica)
                {
                    _statsReceiver.OnNodeLeftHandler(serverNode.Address.IpAddress.ToString() + " (replica)");
                    return;
                }

                if (_dictCPUUsageToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out CPUUsageCollector statsReg))
                {
                    statsReg.OnCPUStatsCollectedEvent -= cpuStatsCollectedcallback;
                    // The collector is flagged as disposed, detached and removed from polling, and
                    // only then is its dictionary entry dropped.
                    statsReg.Disposed = true;

                    _clusterManager.PollingManager.RemovePollingTask(statsReg.TaskId);
                    _dictCPUUsageToken.Remove(serverNode.Address.IpAddress.ToString());
                }

                NodeEventArgs args = new NodeEventArgs();
                args.Node = serverNode;
                // Any exception from the subscribers, including the one raised when nobody is
                // subscribed, is swallowed so the removal above still stands.
                try
                {
                    EventWidgetNodeLeft.Invoke(this, args);
                }
                catch { }
            }

            // Runs outside the lock; replicas returned earlier, so here the label is always the
            // bare address.
            _statsReceiver.OnNodeLeftHandler((((ServerNode)node).IsReplica) ? ((ServerNode)node).Address.IpAddress.ToString() + " (replica)" : ((ServerNode)node).Address.IpAddress.ToString());
        }

        protected override void RegisterNodeHandler()
        {
            // _nodeJoined and _nodeLeft are attached and detached as a pair, so
            // UnRegisterNodeHandler reverses exactly this subscription.
            _clusterManager.OnNodeJoined += _nodeJoined;
            _clusterManager.OnNodeLeft += _nodeLeft;
        }

        protected override void UnRegisterNodeHandler()
        {
            _clusterManager.OnNodeJoined -= _nodeJoined;
            _clusterManager.OnNodeLeft -= _nodeLeft;
        }

        public void OnWebCPUStatsCollected(ServerNode node, double cpuUsage)
        {
            // Samples are dropped without taking the lock when nobody is drawing points.
            if (EventDrawPoint == null) return;

            lock (_synLock)
            {
                GraphEventArgs args = new GraphEventArgs();
                // The node label is the bare address even for replicas, and the counter name is
                // fixed to "cpu-usage".
                args.Node = node.Address.IpAddress.ToString();
                args.Counter = "cpu-usage";
                args.Value = cpuUsage;
                // The source-IP flag is read from the shared CommonStatsCorrelator instance.
                args.IfStatsSourceIP = Components.Model.PerfmonStats.CommonStatsCorrelator.Instance.IfSourceIP;
                EventDrawPoint(this, args);
            }
        }
    }
}
