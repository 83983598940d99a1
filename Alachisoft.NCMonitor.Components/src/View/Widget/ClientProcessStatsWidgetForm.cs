/*
 * Shows client process statistics from every server node in one list. Stats updates and node-left
 * notifications may arrive off the UI thread. Each handler takes a lock, then either posts its
 * work to the UI thread with BeginInvoke or runs it directly when already there. Per-node stat
 * lists are kept in a dictionary keyed by node text, and each update replaces one node's list and
 * rebuilds every row from all stored lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.Dashboard;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Common;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class ClientProcessStatsWidgetForm : SPWidgetFormBase, IClientProcessStatsWidget, IClusterWidget
    {
        private WidgetNodeLeft _nodeLeft;
        /// <summary>
        /// Latest stats per node. The key is the node string from the stats event, and a node's
        /// list is replaced as a whole on each update.
        /// </summary>
        private Dictionary<string, List<ClientProcessStats>> _dictClientStats = new Dictionary<string, List<ClientProcessStats>>();


        public ClientProcessStatsWidgetForm()
        {
            InitializeComponent();
            AddColumns();
        }

        /// <summary>
        /// Sets header texts on the designer column headers, then adds six list columns. Each
        /// column has a name, a caption, a width in pixels and a delegate that pulls one value from
        /// a row. An exception here is written to the event log rather than thrown; if it happens
        /// before AddRange, the list has none of these columns.
        /// </summary>
        private void AddColumns()
        {
            this._clientIP.Text = "Client IP";
            this._processID.Text = "Process ID";
            this._clientPort.Text = "Port";
            this._serverIP.Text = "Server";
            this._bytesSent.Text = "Sent bytes";
            this._bytesReceived.Text = "Received bytes";

            try
            {
                

                // Rows are ClientProcessStats objects, so each accessor casts the item back.
                // Address must be non-null for the IP and port columns.
                BinaryComponents.SuperList.Column clientIP = new BinaryComponents.SuperList.Column("Client IP", "Client IP", 120, delegate (object item)
                {
                    ClientProcessStats stat = item as ClientProcessStats;
                    return stat.Address.IpAddress.ToString();
                });

                BinaryComponents.SuperList.Column processID = new BinaryComponents.SuperList.Column("Process ID", "Process ID", 120, delegate (object item)
                {
                    ClientProcessStats stat = item as ClientProcessStats;
                    return stat.ProcessID;
                });

                BinaryComponents.SuperList.Column clientPort = new BinaryComponents.SuperList.Column("Port", "Port", 100, delegate (object item)
                {
                    ClientProcessStats stat = item as ClientProcessStats;
                    return stat.Address.Port.ToString();
                });

                BinaryComponents.SuperList.Column serverIP = new BinaryComponents.SuperList.Column("ServerIP", "Server IP", 100, delegate (object item)
                {
                    ClientProcessStats stat = item as ClientProcessStats;
                    return stat.ServerIPAddress;
                });
                BinaryComponents.SuperList.Column sentBytes = new BinaryComponents.SuperList.Column("Sent bytes", "Sent bytes", 100, delegate (object item)
                {
                    ClientProcessStats stats = item as ClientProcessStats;
                    return stats.BytesSent.ToString();
                });

                BinaryComponents.SuperList.Column receivedBytes = new BinaryComponents.SuperList.Column("Received bytes", "Received bytes", 100, delegate (object item)
                {
                    ClientProcessStats stats = item as ClientProcessStats;
                    return stats.BytesReceived.ToString();
                });

                SuperListCtrl.Columns.AddRange(new BinaryComponents.SuperList.Column[] { clientIP, processID, clientPort, serverIP, sentBytes, receivedBytes });

            }
            catch(Exception ex)
            {
                Alachisoft.NCache.Common.AppUtil.LogEvent("Exception while initializing Client Process Header: " + ex, System.Diagnostics.EventLogEntryType.Error);
            }
            



        }


        #region ************** Delegate Handlers ***************

        /// <summary>
        /// Signatures used to marshal the two handlers onto the UI thread through BeginInvoke.
        /// </summary>
        private delegate void SetItemCallback(ClientProcessStatsEventArgs args);

        private delegate void SetNodeRemoveCallback(NodeEventArgs args);

        #endregion

        /// <summary>
        /// Held only while choosing between a direct call and BeginInvoke. Posted work runs later
        /// on the UI thread, outside this lock.
        /// </summary>
        private object _syncLock = new object();

        /// <summary>
        /// Created on first read and reused, so the same delegate instance can be unsubscribed
        /// later.
        /// </summary>
        public WidgetNodeLeft OnNodeLeft
        {
            get
            {
                if (_nodeLeft == null)
                {
                    _nodeLeft = new WidgetNodeLeft(OnNodeLeftHandler);
                }
                return _nodeLeft;
            }

        }

        /// <summary>
        /// Returns null: this widget has no node-removed handler.
        /// </summary>
        public WidgetNodeRemoved OnNodeRemoved
        {
            get { return null; }

        }

        /// <summary>
        /// Entry point for new stats. BeginInvoke returns without waiting, so the caller is not
        /// blocked by the list rebuild.
        /// </summary>
        public void OnClientProcessStats(object sender, ClientProcessStatsEventArgs args)
        {
            lock (_syncLock)
            {
                if (this.SuperListCtrl.InvokeRequired)
                {
                    SetItemCallback callBack = new SetItemCallback(SetItemHandler);
                    this.BeginInvoke(callBack, new object[] { args });
                }
                else
                {
                    SetItemHandler(args);
                }
            }
        }

        /// <summary>
        /// Replaces the sender node's list, then clears the list and re-adds every stored stat from
        /// every node. Example: node A with 2 processes and node B with 3 give 5 rows; a new A
        /// update with 1 process then yields 4 rows.
        /// </summary>
        protected void SetItemHandler(ClientProcessStatsEventArgs args)
        {
            this.SuperListCtrl.SuspendLayout();
            this.SuperListCtrl.Items.Clear();
            List<ClientProcessStats> lstString;
            // Removing any old entry first lets Add succeed for a node that is already present.
            if (_dictClientStats.TryGetValue(args.Node, out lstString))
            {
                _dictClientStats.Remove(args.Node);
            }
            _dictClientStats.Add(args.Node, args.ClientProcessStatsList);
            foreach (List<ClientProcessStats> value in _dictClientStats.Values)
            {
                foreach (ClientProcessStats stats in value)
                {
                    this.SuperListCtrl.Items.Add(stats);
                }
            }
            this.SuperListCtrl.ResumeLayout();
        }

        protected void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            lock (_syncLock)
            {
                if (this.SuperListCtrl.InvokeRequired)
                {
                    SetNodeRemoveCallback callBack = new SetNodeRemoveCallback(SetNodeRemoveHandler);
                    this.BeginInvoke(callBack, new object[] { args });
                }
                else
                {
                    SetNodeRemoveHandler(args);
                }
            }
        }

        /// <summary>
        /// Clears all rows and drops the departed node's entry, looked up by its IP text, so it
        /// only matches stats keyed by that same text. Rows for the other nodes return on the next
        /// SetItemHandler call, which rebuilds from the dictionary.
        /// </summary>
        protected void SetNodeRemoveHandler(NodeEventArgs args)
        {
            this.SuperListCtrl.SuspendLayout();
            this.SuperListCtrl.Items.Clear();
            List<ClientProcessStats> lstString;
            if (_dictClientStats.TryGetValue(args.Node.Address.IpAddress.ToString(), out lstString))
            {
                _dictClientStats.Remove(args.Node.Address.IpAddress.ToString());
            }
            this.SuperListCtrl.ResumeLayout();
        }


        #region	/                 --- Windows Form Designer ---                /
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ColumnHeader _processID;
        private System.Windows.Forms.ColumnHeader _clientIP;
        private System.Windows.Forms.ColumnHeader _clientPort;
        private System.Windows.Forms.ColumnHeader _serverIP;
        private System.Windows.Forms.ColumnHeader _bytesSent;
        private System.Windows.Forms.ColumnHeader _bytesReceived;
        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// This method is required for Windows Forms designer support
        /// </summary>
        private void InitializeComponent()
        {
            this._processID = new System.Windows.Forms.ColumnHeader();
            this._clientIP = new System.Windows.Forms.ColumnHeader();
            this._clientPort = new System.Windows.Forms.ColumnHeader();
            this._serverIP = new System.Windows.Forms.ColumnHeader();
            this._bytesSent = new System.Windows.Forms.ColumnHeader();
            this._bytesReceived = new System.Windows.Forms.ColumnHeader();

            this.PnlFill.SuspendLayout();
            this.SuspendLayout();

            // 
            // ClientProcessStatsWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "ClientProcessStatsWidgetForm";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
