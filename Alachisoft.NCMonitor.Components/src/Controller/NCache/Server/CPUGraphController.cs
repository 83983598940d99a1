/*
 * Turns per-node CPU usage readings into points on line-graph widgets. The first graph widget to
 * register starts one polling collector per server node, keyed by node address and wired to
 * OnCPUStatsCollected. That method wraps each reading in GraphEventArgs and raises the draw-point
 * event to the subscribed widgets. When a non-replica node leaves, its collector is unhooked and
 * dropped from polling, and widgets are told. UnRegisterToken tears all collectors down at once,
 * and the collector bookkeeping is guarded by _synLock.
 */
using System;
using System.Collections.Generic;

using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.CPUUsage;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCache.Common.Monitoring;
 

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class CPUGraphController : LineGraphController
    {
        /// <summary>
        /// One delegate instance shared by all collectors, kept so the same reference can be passed
        /// to -= when a collector is detached.
        /// </summary>
        protected CPUStatsCollected cpuStatsCollectedcallback;


        /// <summary>
        /// Active collectors by node address text, lowercased when added; lets CreateTask skip
        /// nodes already polled and lets node-left and teardown find the collector to stop.
        /// </summary>
        protected Dictionary<string, CPUUsageCollector> _dictCPUUsageToken = new Dictionary<string, CPUUsageCollector>();


        #region	--------------- IView Methods ---------------

        protected override event DrawPoint _eventDrawPoint;

        protected override event DrawPoint OnDrawPoint
        {
            add
            {
                this._eventDrawPoint += value;
            }

            remove
            {
                this._eventDrawPoint -= value;
            }
        }

        /// <summary>
        /// Exposes the raw delegate so callers can test for subscribers and invoke it; null means
        /// no widget is listening.
        /// </summary>
        protected override DrawPoint EventDrawPoint
        {
            get { return this._eventDrawPoint; }
        }

        public override void RegisterView(IWidget widget)
        {
            if (widget is IGraphWidget)
            {
                var controlWidget = widget as IGraphWidget;

                // Polling starts only for the first widget: while any widget is subscribed
                // _eventDrawPoint is non-null, and later widgets just join the existing stream.
                if (this._eventDrawPoint == null)
                {
                    RegisterToken();
                }

                this.OnDrawPoint += controlWidget.OnDrawPoint;

                if (controlWidget.OnNodeLeft != null)
                    this.OnClusterNodeLeft += controlWidget.OnNodeLeft;
            }

            _ifStatsSourceIp = CommonStatsCorrelator.Instance.IfSourceIP;
        }

        #endregion


        protected override void RegisterToken()
        {
            lock (_synLock)
            {
                RegisterNodeHandler();

                // The callback must exist before CreateTask runs, since each new collector
                // subscribes this field; adding a null delegate would leave that collector raising
                // to nobody.
                cpuStatsCollectedcallback = new CPUStatsCollected(OnCPUStatsCollected);

                foreach (var node in this.serverNodes)
                {
                    CreateTask(node);
                }
            }
        }

        protected override void UnRegisterToken()
        {
            lock (_synLock)
            {
                UnRegisterNodeHandler();

                foreach (var cpuUsageCollector in _dictCPUUsageToken.Values)
                {
                    // Both steps are needed: unhooking stops readings reaching widgets, and
                    // removing the polling task stops the collector being polled at all.
                    cpuUsageCollector.OnCPUStatsCollectedEvent -= cpuStatsCollectedcallback;
                    ClusterManager.Instance.PollingManager.RemovePollingTask(cpuUsageCollector.TaskId);
                }

                _dictCPUUsageToken.Clear();
                cpuStatsCollectedcallback = null;
            }
        }

        protected virtual void CreateTask(ServerNode serverNode)
        {
            if (_dictCPUUsageToken.ContainsKey(serverNode.Address.IpAddress.ToString()))
            {
                return;
            }

            CPUUsageCollector cpuUsageCollector;
            string address = serverNode.Address.IpAddress.ToString();
            // The task id is the fixed prefix followed by this lowercased text, so each node
            // address gets its own id.
            address = address.ToLower();

            cpuUsageCollector = new CPUUsageCollector(serverNode, ClusterManager.Instance);
            
            cpuUsageCollector.TaskId = "CPUUsageCollector" + address;

            cpuUsageCollector.OnCPUStatsCollectedEvent += cpuStatsCollectedcallback;
            ClusterManager.Instance.PollingManager.AddPollingTask(cpuUsageCollector);
            _dictCPUUsageToken.Add(address, cpuUsageCollector);
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (_synLock)
            {
                ServerNode serverNode = (ServerNode)node;

                // Replica nodes are ignored here: no collector is removed and no node-left notice
                // is raised for them.
                if (serverNode.IsReplica)
                    return;

                CPUUsageCollector cpuUsageCollector;
                if (this._dictCPUUsageToken.TryGetValue(serverNode.Address.IpAddress.ToString(), out cpuUsageCollector))
                {
                    cpuUsageCollector.OnCPUStatsCollectedEvent -= cpuStatsCollectedcallback;
                    cpuUsageCollector.Disposed = true;
                    ClusterManager.Instance.PollingManager.RemovePollingTask(cpuUsageCollector.TaskId);
                    this._dictCPUUsageToken.Remove(serverNode.Address.IpAddress.ToString());
                }

                NodeEventArgs nodeEventArgs = new NodeEventArgs();
                nodeEventArgs.Node = serverNode;
                // Any exception from notifying widgets is swallowed, so it cannot escape the lock
                // after the collector has already been torn down.
                try
                {
                    this.EventWidgetNodeLeft(this, nodeEventArgs);
                }
                catch { }
            }
        }

        public void OnCPUStatsCollected(ServerNode node, double cpuUsage)
        {
            // Cheap exit, without taking the lock, when no widget is subscribed.
            if(this.EventDrawPoint == null)
            {
                return;
            }
            lock (_synLock)
            {
                GraphEventArgs graphEventArgs = new GraphEventArgs();
                graphEventArgs.Node = node.Address.IpAddress.ToString();
                graphEventArgs.Counter = null;
                graphEventArgs.Value = cpuUsage;
                graphEventArgs.IfStatsSourceIP = CommonStatsCorrelator.Instance.IfSourceIP;                
                // Null-conditional invoke because the last widget may unsubscribe between the
                // check above and acquiring the lock.
                this.EventDrawPoint?.Invoke(this, graphEventArgs);
            }
        }

        
    }
}
