/*
 * Polls topic statistics from each server node and passes them to registered topic-stats widgets.
 * When the first widget subscribes, RegisterToken attaches the node join and leave handlers and
 * adds one TopicStatsCollector polling task per server node. When the last widget unsubscribes,
 * UnRegisterToken removes every task and detaches the handlers. Each collection result is wrapped
 * in TopicStatsEventArgs with the node's IP address and raised to the widgets. A node that leaves
 * has its collector removed, and widgets are told through the node-left event. SynLock serializes
 * all of these paths over DictToken and the callback.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Model.Management;
using System.Collections.Generic;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.View.Widget;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Controller.NCache.Server
{
    public class TopicStatsController : NCacheServerController
    {

        /// <summary>
        /// Shared by widget registration, polling callbacks and node join or leave handlers so
        /// DictToken is not changed while another path reads it.
        /// </summary>
        protected object SynLock = new object();
        /// <summary>
        /// Maps a server node's IP address string to its running collector, so a node is not polled
        /// twice.
        /// </summary>
        protected Dictionary<string, TopicStatsCollector> DictToken = new Dictionary<string, TopicStatsCollector>();
        /// <summary>
        /// Held in a field so the same delegate instance can later be detached from every
        /// collector.
        /// </summary>
        protected TopicStatsCollected StatsCollectedcallback;

        private event TopicStatsDetails TopicStatsDetailEvent;
        protected virtual event WidgetNodeLeft EventClusterNodeLeft;

        /// <summary>
        /// Private wrapper events that forward subscriptions to the backing events, which are
        /// tested for null to count subscribers.
        /// </summary>
        private event TopicStatsDetails OnTopicStatsReceived
        {
            add
            {
                TopicStatsDetailEvent += value;
            }
            remove
            {
                TopicStatsDetailEvent -= value;
            }
        }

        private event WidgetNodeLeft OnClusterNodeLeft
        {
            add
            {
                EventClusterNodeLeft += value;
            }
            remove
            {
                EventClusterNodeLeft -= value;
            }
        }


        public override void RegisterView(IWidget widget)
        {
            if (widget is ITopicStatsWidget iTopicStatsWidget)
            {

                // Null means no widget is subscribed yet, so only the first widget starts polling;
                // later widgets just add their handler.
                if (TopicStatsDetailEvent == null)
                    RegisterToken();

                OnTopicStatsReceived += iTopicStatsWidget.OnTopicStats;

                if (iTopicStatsWidget.OnNodeLeft != null)
                    OnClusterNodeLeft += iTopicStatsWidget.OnNodeLeft;
            }

        }

        public override void UnRegisterView(IWidget widget)
        {
            if (widget is ITopicStatsWidget iTopicStatsWidget)
            {
                OnTopicStatsReceived -= iTopicStatsWidget.OnTopicStats;

                // Checked after removal: if this widget was the last subscriber, polling stops for
                // all nodes.
                if (TopicStatsDetailEvent == null)
                    UnRegisterToken();

                if (iTopicStatsWidget.OnNodeLeft != null)
                    OnClusterNodeLeft -= iTopicStatsWidget.OnNodeLeft;
            }
        }

        protected virtual void RegisterToken()
        {
            lock (SynLock)
            {
                RegisterNodeHandler();
                // Assigned before CreateTask runs, so each new collector subscribes this callback
                // and not null.
                StatsCollectedcallback = OnTopicStatsCollected;

                foreach (var node in serverNodes)
                {
                    if (!DictToken.ContainsKey(node.Address.IpAddress.ToString()))
                    {
                        CreateTask(node);
                    }
                }
            }
        }

        private void UnRegisterToken()
        {
            lock (SynLock)
            {
                UnRegisterNodeHandler();

                foreach (TopicStatsCollector correlationToken in DictToken.Values)
                {
                    correlationToken.OnTopicStatsCollectedEvent -= StatsCollectedcallback;

                    // Removing the task by its TaskId stops the polling manager from running this
                    // collector.
                    ClusterManager.Instance.PollingManager.RemovePollingTask(correlationToken.TaskId);
                }

                DictToken.Clear();
                StatsCollectedcallback = null;
            }

        }

        public virtual void OnTopicStatsCollected(ServerNode node, Dictionary<string, TopicStats> topicStats)
        {
            // Drops results that arrive after the last widget has left, as well as null results.
            if (TopicStatsDetailEvent == null) return;
            if (topicStats == null) return;
            lock (SynLock)
            {
                TopicStatsEventArgs eventArgs = new TopicStatsEventArgs();
                {
                    // Widgets identify the node only by its IP address string.
                    eventArgs.Node = node.Address.IpAddress.ToString();
                    eventArgs.TopicStatsDic = topicStats;
                }
                TopicStatsDetailEvent(this, eventArgs);
            }
        }

        protected virtual void CreateTask(ServerNode serverNode)
        {
            if (DictToken.ContainsKey(serverNode.Address.IpAddress.ToString())) return;

            string ipAddress = serverNode.Address.IpAddress.ToString().ToLower();

            TopicStatsCollector topicStatsCollector = new TopicStatsCollector(serverNode, ClusterManager.Instance);

            topicStatsCollector.TaskId = "TopicStatsCollector" + ipAddress;
            topicStatsCollector.OnTopicStatsCollectedEvent += StatsCollectedcallback;

            ClusterManager.Instance.PollingManager.AddPollingTask(topicStatsCollector);

            DictToken.Add(ipAddress, topicStatsCollector);
        }

        /// <summary>
        /// Casts to ServerNode, so this handler expects server nodes; the lock keeps the new entry
        /// from racing with UnRegisterToken.
        /// </summary>
        protected override void OnNodeJoinedHandler(string cluster, Node node)
        {
            lock (SynLock)
            {
                ServerNode monitoredNode = (ServerNode)node;
                CreateTask(monitoredNode);
            }
        }

        protected override void OnNodeLeftHandler(string cluster, Node node)
        {
            lock (SynLock)
            {
                ServerNode monitoredNode = (ServerNode)node;

                if (DictToken.TryGetValue(monitoredNode.Address.IpAddress.ToString(), out TopicStatsCollector topicStatsCollector))
                {
                    topicStatsCollector.OnTopicStatsCollectedEvent -= StatsCollectedcallback;
                    // The collector is also flagged as disposed, in addition to having its
                    // callback and polling task removed.
                    topicStatsCollector.Disposed = true;

                    ClusterManager.Instance.PollingManager.RemovePollingTask(topicStatsCollector.TaskId);
                    DictToken.Remove(monitoredNode.Address.IpAddress.ToString());
                }

                // The node-left notice is raised even when no collector was found for the node.
                NodeEventArgs eventArgs = new NodeEventArgs();
                eventArgs.Node = monitoredNode;

                EventClusterNodeLeft?.Invoke(this, eventArgs);
            }
        }
    }
}
