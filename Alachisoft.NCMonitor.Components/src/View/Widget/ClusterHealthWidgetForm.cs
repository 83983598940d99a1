/*
 * Shows one list row per cluster node, and a separate row for a replica in partition-of-replicas
 * caches, with its run status, connection state, broken links and client count. Health events are
 * posted to the UI thread, where a new row is built and replaces the old one only when some column
 * text differs. Node-left and node-removed events remove rows synchronously through Invoke.
 * _dictClusterItem maps a key of node address plus replica flag to its row. In partition of
 * replicas, both the add path and the remove path also look up the key with the opposite flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;
using System.Windows.Forms;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Widget;
using System.Resources;
using System.ComponentModel;

using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class ClusterHealthWidgetForm : ListViewWidgetFormBase, IClusterHealthWidget, IClusterWidget
    {
        private System.Windows.Forms.ColumnHeader columnHeaderNode;
        private System.Windows.Forms.ColumnHeader columnHeaderStatus;
        private System.Windows.Forms.ColumnHeader columnHeaderConnectionStatus;
        private System.Windows.Forms.ColumnHeader columnHeaderBrokenLink;
        private Delegates.WidgetNodeLeft _nodeLeft;
        private Delegates.WidgetNodeRemoved _nodeRemoved;

        private Dictionary<string, ListViewItem> _dictClusterItem = new Dictionary<string, ListViewItem>();
        /// <summary>
        /// Held by RemoveItemHandler while it removes rows.
        /// </summary>
        private Object _syncLock = new Object();
        private System.Windows.Forms.ColumnHeader columnHeaderClientCount;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList _imgListClusterHealth;

        #region Constructor

        public ClusterHealthWidgetForm()
        {
            InitializeComponent();
        }
        #endregion

        public void OnClusterHealthDetails(object sender, ClusterHealthEventArgs e)
        {
            // BeginInvoke posts SetItemHandler to the UI thread and returns without waiting for
            // the row update.
            if (listViewMonitor.InvokeRequired)
            {
                SetItemCallback setItem = new SetItemCallback(SetItemHandler);
                this.BeginInvoke(setItem, new object[] { e });
            }
        }

        delegate void SetItemCallback(ClusterHealthEventArgs e);
        /// <summary>
        /// A new row is always built first. itemToUpdate stays null for an unseen key; in that case
        /// the new row is registered under the key and inserted at the top.
        /// </summary>
        protected void SetItemHandler(ClusterHealthEventArgs e)
        {
            ListViewItem itemToUpdate;
            ListViewItem item;
            item = new ListViewItem();
            item.UseItemStyleForSubItems = false;
            if (_dictClusterItem.TryGetValue(e.Node + e.IsReplica, out itemToUpdate) == false)
            {
                // A node may arrive with the opposite replica flag from its existing row. If a row
                // exists under the flipped key, it becomes the row to update. The flag is restored
                // either way, so the display uses the event's own value.
                if (ClusterManager.Instance.CacheTopology == CacheTopology.PartitionOfReplicas)
                {
                    //if replica inconsistency
                    e.IsReplica = !e.IsReplica;
                    ListViewItem itemToUpdateExisting;
                    if (_dictClusterItem.TryGetValue(e.Node + e.IsReplica, out itemToUpdateExisting) == false)
                    {
                        e.IsReplica = !e.IsReplica;
                        _dictClusterItem.Add(e.Node + e.IsReplica, item);
                    }
                    else
                    {
                        e.IsReplica = !e.IsReplica;
                        itemToUpdate = itemToUpdateExisting;
                    }
                }
                else
                    _dictClusterItem.Add(e.Node + e.IsReplica, item);
            }

            // The image indexes match the image list keys: 0 is fully_connected, 2 is cache_stop
            // and 3 is service_not_running. The default case leaves the item's image index unset.
            switch (e.Status)
            {
                case CacheNodeStatus.Running
                    :
                    item.Text = "Running";
                    item.ImageIndex = 0;
                    break;
                case CacheNodeStatus.NotRunning:
                    item.Text = "Stopped";
                    item.ImageIndex = 2;
                    break;
                case CacheNodeStatus.StateTranfer:
                    item.Text = "State Transfering";
                    item.ImageIndex = 3;
                    break;
                default:
                    item.Text = "Unknown";
                    break;
            }
            // Subitems are added in column order (Status, Node, Connection Status, Broken Link,
            // Clients), because the comparison below matches them by position.
            if (!e.IsReplica)
            {
                item.SubItems.Add(e.Node);
            }
            else
            {
                item.SubItems.Add(e.Node + "(Replica)");
            }

            StringBuilder brokenLinks = new StringBuilder();

            // A stopped node shows "No Connection" whatever its broken-server list holds.
            if (e.Status == CacheNodeStatus.NotRunning)
                item.SubItems.Add("No Connection").ForeColor = Color.Red;
            else if (e.BrokenServer.Count == 0)
                item.SubItems.Add("Fully Connected").ForeColor = Color.Green;
            else
                item.SubItems.Add("Partially Connected").ForeColor = Color.Orange;

            // For ["a","b"] this builds "a,b,", and the trailing comma is trimmed to give "a,b".
            // An empty list leaves the column blank.
            foreach (string i in e.BrokenServer)
            {
                brokenLinks.Append(i + ",");
            }
            if (brokenLinks.Length > 2)
                brokenLinks.Remove(brokenLinks.Length - 1, 1);
            item.SubItems.Add(brokenLinks.ToString());

            item.SubItems.Add(e.ClientCount.ToString());

            listViewMonitor.SuspendLayout();
            int insertionIndex = 0;
            if (itemToUpdate != null)
            {
                int i = 0;
                // Column texts are compared by position. If every one matches, the existing row
                // stays and the new item is discarded, so unchanged rows are not redrawn.
                for (; i < itemToUpdate.SubItems.Count; i++)
                {
                    if (item.SubItems[i].Text != itemToUpdate.SubItems[i].Text)
                        break;
                }

                if (i != itemToUpdate.SubItems.Count)
                {
                    // The new row takes the old row's position, so row order stays the same across
                    // updates.
                    insertionIndex = listViewMonitor.Items.IndexOf(itemToUpdate);
                    listViewMonitor.Items.Remove(itemToUpdate);
                    listViewMonitor.Items.Insert(insertionIndex, item);

                    // In partition of replicas both flag variants are cleared, so afterwards only
                    // the key under the event's flag maps to the row.
                    _dictClusterItem.Remove(e.Node + e.IsReplica);
                    if (ClusterManager.Instance.CacheTopology == CacheTopology.PartitionOfReplicas)
                    {
                        _dictClusterItem.Remove(e.Node + !e.IsReplica);
                    }
                    _dictClusterItem.Add(e.Node + e.IsReplica, item);
                }

            }
            else
            {
                // insertionIndex is still 0 here, so new nodes appear at the top of the list.
                listViewMonitor.Items.Insert(insertionIndex, item);
            }
            listViewMonitor.ResumeLayout();
        }

        #region IClusterHealthWidget methods

        /// <summary>
        /// The delegate is created once and cached, so every read returns the same instance.
        /// </summary>
        public Delegates.WidgetNodeLeft OnNodeLeft
        {
            get
            {
                if (_nodeLeft == null)
                {
                    _nodeLeft = new Delegates.WidgetNodeLeft(OnNodeLeftHandler);
                }
                return _nodeLeft;
            }
        }
        protected void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            // Invoke blocks the caller until RemoveItemHandler has run on the UI thread.
            if (listViewMonitor.InvokeRequired)
            {
                RemoveItemCallback removeItem = new RemoveItemCallback(RemoveItemHandler);
                this.Invoke(removeItem, new object[] { args });
            }

        }

        protected void OnNodeRemoveHandler(object sender, NodeEventArgs args)
        {
            if (listViewMonitor.InvokeRequired)
            {
                RemoveItemCallback removeItem = new RemoveItemCallback(RemoveItemHandler);
                this.Invoke(removeItem, new object[] { args });
            }
        }

        delegate void RemoveItemCallback(NodeEventArgs e);
        /// <summary>
        /// Expects args.Node to be a ServerNode. It builds the same key shape as SetItemHandler
        /// from the IP address text and the replica flag. In partition of replicas it flips the
        /// node's flag to find and remove the counterpart row as well.
        /// </summary>
        protected void RemoveItemHandler(NodeEventArgs args)
        {
            lock (_syncLock)
            {
                ServerNode server = (ServerNode)args.Node;
                ListViewItem lvHealtItem;

                if (_dictClusterItem.TryGetValue(server.Address.IpAddress.ToString() + server.IsReplica, out lvHealtItem))
                {
                    _dictClusterItem.Remove(server.Address.IpAddress.ToString() + server.IsReplica);
                    listViewMonitor.Items.Remove(lvHealtItem);
                }
                if (ClusterManager.Instance.CacheTopology == CacheTopology.PartitionOfReplicas)
                {
                    server.IsReplica = !server.IsReplica;
                    if (_dictClusterItem.TryGetValue(server.Address.IpAddress.ToString() + server.IsReplica, out lvHealtItem))
                    {
                        _dictClusterItem.Remove(server.Address.IpAddress.ToString() + server.IsReplica);
                        listViewMonitor.Items.Remove(lvHealtItem);
                    }
                }
            }
        }

        public Delegates.WidgetNodeRemoved OnNodeRemoved
        {
            get
            {
                if (_nodeRemoved == null)
                {
                    _nodeRemoved = new Delegates.WidgetNodeRemoved(OnNodeRemoveHandler);
                }
                return _nodeRemoved;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Status is the first column, so item.Text holds the status and the node name goes in the
        /// first subitem. Image keys 0 to 3 are the indexes used by SetItemHandler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ClusterHealthWidgetForm));
            this.columnHeaderNode = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderStatus = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderConnectionStatus = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderBrokenLink = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderClientCount = new System.Windows.Forms.ColumnHeader();
            this._imgListClusterHealth = new System.Windows.Forms.ImageList(this.components);
            this.PnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // listViewMonitor
            // 
            this.listViewMonitor.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderStatus,
            this.columnHeaderNode,
            this.columnHeaderConnectionStatus,
            this.columnHeaderBrokenLink,
            this.columnHeaderClientCount});
            this.listViewMonitor.FullRowSelect = true;
            this.listViewMonitor.SmallImageList = this._imgListClusterHealth;
            // 
            // columnHeaderNode
            // 
            this.columnHeaderNode.Text = "Node";
            this.columnHeaderNode.Width = 132;
            // 
            // columnHeaderStatus
            // 
            this.columnHeaderStatus.Text = "Status";
            this.columnHeaderStatus.Width = 72;
            // 
            // columnHeaderConnectionStatus
            // 
            this.columnHeaderConnectionStatus.Text = "Connection Status";
            this.columnHeaderConnectionStatus.Width = 107;
            // 
            // columnHeaderBrokenLink
            // 
            this.columnHeaderBrokenLink.Text = "Broken Link";
            this.columnHeaderBrokenLink.Width = 117;
            // 
            // columnHeaderClientCount
            // 
            this.columnHeaderClientCount.Text = "Clients";
            // 
            // _imgListClusterHealth
            // 
            this._imgListClusterHealth.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imgListClusterHealth.ImageStream")));
            this._imgListClusterHealth.TransparentColor = System.Drawing.Color.Transparent;
            this._imgListClusterHealth.Images.SetKeyName(0, "fully_connected.ico");
            this._imgListClusterHealth.Images.SetKeyName(1, "partially_connected.ico");
            this._imgListClusterHealth.Images.SetKeyName(2, "cache_stop.ico");
            this._imgListClusterHealth.Images.SetKeyName(3, "service_not_running.ico");
            // 
            // ClusterHealthWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "ClusterHealthWidgetForm";
            this.Text = "ClusterHealthWidgetForm";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
