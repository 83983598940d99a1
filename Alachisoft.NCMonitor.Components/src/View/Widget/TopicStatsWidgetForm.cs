/*
 * Shows per-topic message, subscriber and publisher counts in a SuperList, merging the statistics
 * reported separately by each cluster node. OnTopicStats may be called off the UI thread; it
 * marshals to SetItemHandler through BeginInvoke. SetItemHandler replaces that node's topic map in
 * _nodeWiseTopicStats and rebuilds the whole list from every stored map. When a node leaves,
 * OnNodeLeft (via OnNodeLeftHandler) marshals to SetNodeRemoveHandler in the same way. That
 * handler drops the node's map and empties the list, which stays empty until the next stats update
 * rebuilds it. _syncLock guards the node map between these paths.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using BinaryComponents.SuperList;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class TopicStatsWidgetForm : SPWidgetFormBase, ITopicStatsWidget
    {
        private delegate void SetItemCallback(TopicStatsEventArgs args);
        private delegate void SetNodeRemoveCallback(NodeEventArgs args);

        private WidgetNodeLeft _nodeLeft;

        /// <summary>
        /// Keyed by node string, then by topic name; each inner map is the dictionary most recently
        /// received from that node.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, TopicStats>> _nodeWiseTopicStats = new Dictionary<string, Dictionary<string, TopicStats>>();
        private readonly object _syncLock = new object();
        private IContainer components;

        // Fields
        private ColumnHeader _nodeId;
        private ColumnHeader _currentMessages;
        private ColumnHeader _topicName;
        private ColumnHeader _subscribers;
        private ColumnHeader _publisher;

        public TopicStatsWidgetForm()
        {
            this.InitializeComponent();
            this.AddColumns();
        }

        private void AddColumns()
        {
            _currentMessages.Text = "Messages";
            _topicName.Text = "Topic Name";
            _subscribers.Text = "Subscribes";
            _publisher.Text = "Publisher";

            try
            {
                // Each column reads its cell value by casting the list item to TopicStats, so only
                // TopicStats objects may be added to SuperListCtrl.Items.
                Column colTopicName = new Column("Topic Name", "Topic Name", 120, item => ((TopicStats)item).TopicName);
                Column colMessages = new Column("Messages", "Messages", 100, item => ((TopicStats)item).CurrentMessageCount);
                Column colSubscribers = new Column("Subscribers", "Subscribers", 100, item => ((TopicStats)item).SubscriberCount);
                Column colPublisher = new Column("Publishers", "Publishers", 100, item => ((TopicStats)item).PublisherCount);

                SuperListCtrl.Columns.AddRange(new[] { colTopicName, colMessages, colSubscribers, colPublisher });

            }
            catch (Exception ex)
            {
                // A failure while building columns is logged to the event log instead of escaping
                // the constructor, leaving the widget with whatever columns were added.
                AppUtil.LogEvent("Exception while initializing topic stats Header: " + ex, EventLogEntryType.Error);
            }
        }

        public WidgetNodeLeft OnNodeLeft
        {
            // The handler delegate is created on first access and cached, so every caller gets the
            // same instance.
            get { return _nodeLeft ?? (_nodeLeft = OnNodeLeftHandler); }
        }
        public WidgetNodeRemoved OnNodeRemoved
        {
            // This widget supplies no node-removed handler; callers receive null.
            get { return null; }
        }
        public void OnTopicStats(object sender, TopicStatsEventArgs args)
        {
            lock (_syncLock)
            {
                // BeginInvoke queues the update and returns at once, so the lock is not held while
                // the UI thread runs. In the direct branch, SetItemHandler takes the same lock
                // again on the same thread, which Monitor allows.
                if (this.SuperListCtrl.InvokeRequired)
                {
                    SetItemCallback d = SetItemHandler;
                    this.BeginInvoke(d, new object[] { args });
                }
                else
                {
                    this.SetItemHandler(args);
                }
            }
        }

        protected void SetItemHandler(TopicStatsEventArgs args)
        {
            lock (_syncLock)
            {
                this.SuperListCtrl.SuspendLayout();
                this.SuperListCtrl.Items.Clear();
                // The existing entry is removed first because Dictionary.Add throws on a duplicate
                // key, so a repeat report from a node replaces its previous map.
                if (_nodeWiseTopicStats.TryGetValue(args.Node, out _))
                {
                    _nodeWiseTopicStats.Remove(args.Node);
                }

                _nodeWiseTopicStats.Add(args.Node, args.TopicStatsDic);
                var mergedTopicStats = new Dictionary<string, TopicStats>();
                foreach (Dictionary<string, TopicStats> runtimeStats in _nodeWiseTopicStats.Values)
                {
                    foreach (KeyValuePair<string, TopicStats> d in runtimeStats)
                    {
                        // For a topic already in the merged map, only CurrentMessageCount is
                        // summed, and only in partitioned topologies. For example, 5 messages on
                        // node A and 3 on node B give 8. In any other topology, and for subscriber
                        // and publisher counts, the first node enumerated supplies the value.
                        if (mergedTopicStats.ContainsKey(d.Key))
                        {
                            TopicStats stats = mergedTopicStats[d.Key];

                            if (ClusterManager.Instance.CacheTopology == CacheTopology.Partitioned || ClusterManager.Instance.CacheTopology == CacheTopology.PartitionedReplica)
                                stats.CurrentMessageCount = stats.CurrentMessageCount + d.Value.CurrentMessageCount;

                        }
                        else
                        {
                            // TopicName is written onto the node's own stored object before
                            // cloning, so both the stored stats and the merged entry carry the
                            // dictionary key as their name.
                            d.Value.TopicName = d.Key;
                            mergedTopicStats.Add(d.Key, (TopicStats)d.Value.Clone());
                        }
                    }
                }
                // The list is refilled from scratch on every update, so topics that no node still
                // reports disappear.
                foreach (TopicStats topic in mergedTopicStats.Values)
                {
                    this.SuperListCtrl.Items.Add(topic);
                }
                // This resumes SuperListCtrl's layout, suspended above.
                this.SuperListCtrl.ResumeLayout();
            }
        }

        protected void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            lock (_syncLock)
            {
                if (this.SuperListCtrl.InvokeRequired)
                {
                    SetNodeRemoveCallback d = SetNodeRemoveHandler;
                    this.BeginInvoke(d, new object[] { args });
                }
                else
                {
                    this.SetNodeRemoveHandler(args);
                }
            }
        }

        protected void SetNodeRemoveHandler(NodeEventArgs args)
        {
            this.SuperListCtrl.SuspendLayout();
            this.SuperListCtrl.Items.Clear();
            // The node is looked up by its IP address text, so its stats are removed only if
            // TopicStatsEventArgs.Node used that same text as its key.
            if (_nodeWiseTopicStats.TryGetValue(args.Node.Address.IpAddress.ToString(), out _))
            {
                _nodeWiseTopicStats.Remove(args.Node.Address.IpAddress.ToString());
            }
            this.SuperListCtrl.ResumeLayout();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._nodeId = new System.Windows.Forms.ColumnHeader();
            this._currentMessages = new System.Windows.Forms.ColumnHeader();
            this._topicName = new System.Windows.Forms.ColumnHeader();
            this._subscribers = new System.Windows.Forms.ColumnHeader();
            this._publisher = new System.Windows.Forms.ColumnHeader();
            this.PnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // SuperListCtrl
            // 
            this.SuperListCtrl.Size = new System.Drawing.Size(538, 204);
            // 
            // PnlFill
            // 
            this.PnlFill.Size = new System.Drawing.Size(538, 204);
            // 
            // TopicStatsWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(538, 227);
            this.Name = "TopicStatsWidgetForm";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
