/*
 * Draws one stacked bar per cache server node. Each node's used cache size is split into three
 * bands: green for the first 60 percent of its total size, yellow for the next 20 percent, and red
 * for the rest. Three parallel point lists hold the band heights and a title list holds the x-axis
 * labels. A dictionary maps each node key (address text plus replica flag) to that node's
 * position, which is the same in all four lists. OnDrawCacheSize adds positions for new nodes and
 * refreshes heights, while the handler behind OnNodeLeft deletes a position and shifts later ones
 * down; both run under one lock so the lists and the map change together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ZedGraph;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCMonitor.Components.DOM.Dashboard;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Common;


using System.Net;
using System.ComponentModel;


namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class CacheSizeGraphWidgetFormBase : GraphWidgetFormBase, ICacheSizeWidget, IClusterWidget
    {
        /// <summary>
        /// Guards the point lists, the title list and the index map so that a sample update and a
        /// node removal never interleave.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Band heights per node; entry i in each of the three lists belongs to the same node,
        /// whose position is held in _dictionaryNodes.
        /// </summary>
        private PointPairList _lstRed = new PointPairList();
        private PointPairList _lstYellow = new PointPairList();
        private PointPairList _lstGreen = new PointPairList();
        private WidgetNodeLeft _nodeLeft;

        /// <summary>
        /// Maps node address text followed by "True" or "False" for the replica flag to the node's
        /// position, so a primary and a replica on one address get separate bars.
        /// </summary>
        private Dictionary<string, int> _dictionaryNodes = new Dictionary<string, int>();
        /// <summary>
        /// Axis label per bar, kept in the same order as the point lists so that label i names bar
        /// i.
        /// </summary>
        private List<string> _lstNodeTitle = new List<string>();

        public CacheSizeGraphWidgetFormBase()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Configures a stacked bar chart with a text x axis and a y axis starting at zero, then
        /// attaches the three point lists as bars and recalculates the axis ranges.
        /// </summary>
        protected override void SetGraphLayout()
        {
            base.SetGraphLayout();

            GraphPane myPane = zedGraphControl.GraphPane;
            myPane.BarSettings.Type = BarType.Stack;
            myPane.YAxis.Scale.Min = 0;
            myPane.XAxis.Type = AxisType.Text;

            // Green is added first so it forms the bottom of each stack, with yellow and red
            // stacked above it.
            BarItem greenBar = myPane.AddBar("", _lstGreen, Color.Green);
            greenBar.Bar.Border.IsVisible = false;
            // Hatched fill in the band's color with the border hidden; the yellow and red bands
            // below use the same style.
            HatchBrush greenBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkHorizontal, Color.Transparent, Color.Green);
            greenBar.Bar.Fill = new Fill(greenBrush);
            


            BarItem yellowBar = myPane.AddBar("", _lstYellow, Color.Yellow);
            yellowBar.Bar.Border.IsVisible = false;
            HatchBrush yellowBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkHorizontal, Color.Transparent, Color.Yellow);
            yellowBar.Bar.Fill = new Fill(yellowBrush);

            BarItem redBar = myPane.AddBar("", _lstRed, Color.Red);
            redBar.Bar.Border.IsVisible = false;
            HatchBrush redBrush = new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkHorizontal, Color.Transparent, Color.Red);
            redBar.Bar.Fill = new Fill(redBrush);

            // Calculate the Axis Scale Ranges
            zedGraphControl.AxisChange();
        }

        /// <summary>
        /// Creates the node-left delegate on first read and returns that same instance afterwards,
        /// so a caller can subscribe and later unsubscribe with an equal delegate.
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
        /// Updates the bars from one sample. e.Node, e.CacheSize and e.TotalCacheSize are read in
        /// parallel by position i, so the two size lists need at least e.Node.Count entries. Null
        /// nodes are skipped.
        /// </summary>
        public void OnDrawCacheSize(object sender, CacheSizeEventArgs e)
        {
            lock (_syncLock)
            {
                for (int i = 0; i < e.Node.Count; i++)
                {
                    ServerNode node = e.Node[i];
                    if (node != null)
                    {
                        int index;
                        // A key not seen before means a new node: it gets zero-height points
                        // appended to every list, and that last position becomes its index.
                        if (!this._dictionaryNodes.TryGetValue(node.Address?.ToString() + node.IsReplica.ToString(), out index))
                        {
                            this._lstRed.Add(0, 0);
                            this._lstYellow.Add(0, 0);
                            this._lstGreen.Add(0, 0);
                            index = this._lstRed.Count - 1;
                            this._dictionaryNodes.Add(node.Address?.ToString() + node.IsReplica.ToString(), index);

                            if (node.IsReplica)
                            {
                                string nameOrIp = null;
                                // The label is the raw IP when the event asks for source IPs,
                                // otherwise the reverse DNS host name; any lookup exception falls
                                // back to the IP text.
                                if (e.IfSourceIP)
                                {
                                    nameOrIp = node.Address.IpAddress.ToString();
                                }
                                else
                                {
                                    try
                                    {
                                        nameOrIp = Dns.GetHostEntry(node.Address.IpAddress).HostName;
                                    }
                                    catch (Exception)
                                    {
                                        nameOrIp = node.Address.IpAddress.ToString();
                                    }

                                }
                                // The suffix distinguishes a replica bar from the primary bar on
                                // the same host.
                                this._lstNodeTitle.Add(nameOrIp + " (Replica)");
                            }
                            else
                            {
                                string nameOrIp = null;
                                if (e.IfSourceIP)
                                {
                                    nameOrIp = node.Address.IpAddress.ToString();
                                }
                                else
                                {
                                    try
                                    {
                                        nameOrIp = Dns.GetHostEntry(node.Address.IpAddress).HostName;
                                    }
                                    catch (Exception)
                                    {
                                        nameOrIp = node.Address.IpAddress.ToString();
                                    }
                                }
                                this._lstNodeTitle.Add(nameOrIp);
                            }

                            // Labels are reassigned from the whole title list so the new bar's
                            // name lands in its matching position.
                            zedGraphControl.GraphPane.XAxis.Scale.TextLabels = this._lstNodeTitle.ToArray();
                            zedGraphControl.AxisChange();
                        }

                        // Worked example with total 1000 and used 900: onePercent is 10 and
                        // aboveGreen is 900 - 600 = 300, so green gets 600. aboveYellow is then
                        // 300 - 200 = 100, so yellow gets 200 and red gets 100. With used 500,
                        // aboveGreen is -100 and all 500 goes to green.
                        float onePercent = (e.TotalCacheSize[i] / 100.0f);

                        double aboveGreen = (double)e.CacheSize[i] - (onePercent * 60);

                        //Initialize the points to zero.
                        this._lstGreen[index].Y = this._lstYellow[index].Y = this._lstRed[index].Y = 0;
                        // Used size within the first 60 percent fills only the green band.
                        if (aboveGreen <= 0)
                        {
                            this._lstGreen[index].Y = e.CacheSize[i];
                            this._lstYellow[index].Y = 0;
                            this._lstRed[index].Y = 0;
                        }
                        else
                        {
                            this._lstGreen[index].Y = onePercent * 60;  //60% Healthy Zone

                            double aboveYellow = aboveGreen - onePercent * 20;

                            // Between 60 and 80 percent the excess is yellow. Beyond that, yellow
                            // is capped at 20 percent and all the remainder is red, with no upper
                            // limit.
                            if (aboveYellow <= 0)
                            {
                                this._lstYellow[index].Y = aboveGreen;
                                this._lstRed[index].Y = 0;
                            }
                            else
                            {
                                this._lstYellow[index].Y = (onePercent * 20);
                                this._lstRed[index].Y = aboveYellow;
                            }
                        }

                        //Change the Maximum size of grid, if the total cache size of a non-replica node has changed
                        if (e.TotalCacheSize[i] != this.zedGraphControl.GraphPane.YAxis.Scale.Max && !node.IsReplica)
                        {
                            // When several non-replica nodes in one batch report different totals,
                            // the last one processed sets the scale.
                            zedGraphControl.GraphPane.YAxis.Scale.Max = e.TotalCacheSize[i];
                            zedGraphControl.GraphPane.YAxis.Scale.MaxGrace = 1;
                            // At 10000 the unit label switches to GB, and the format divides the
                            // values by 1000.
                            if (zedGraphControl.GraphPane.YAxis.Scale.Max >= 10000)
                            {
                                zedGraphControl.GraphPane.YAxis.Scale.Format = "0,.#'GB'";
                            }
                            else
                            {
                                // Below 10000, values are shown as whole megabytes with no
                                // scaling.
                                zedGraphControl.GraphPane.YAxis.Scale.Format = "0'MB'";
                            }
                            zedGraphControl.AxisChange();
                        }


                    }
                }

            }

        }

        /// <summary>
        /// Removes a departed node's bar, using the same address-plus-replica-flag key as
        /// OnDrawCacheSize; nodes with no entry are ignored. args.Node must be a ServerNode for the
        /// cast to succeed.
        /// </summary>
        protected void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            lock (_syncLock)
            {
                ServerNode node = (ServerNode)args.Node;

                int index;
                if (this._dictionaryNodes.TryGetValue(node.Address?.ToString() + node.IsReplica.ToString(), out index))
                {
                    this._lstRed.RemoveAt(index);
                    this._lstYellow.RemoveAt(index);
                    this._lstGreen.RemoveAt(index);

                    //Change the indices.
                    Dictionary<string, int> _changedDictionary = new Dictionary<string, int>();
                    // Each stored position above the removed one drops by one to follow the
                    // RemoveAt calls. Example: A=0, B=1, C=2 with B leaving becomes A=0, C=1, and
                    // B's own entry is then removed below.
                    foreach (string key in this._dictionaryNodes.Keys)
                    {
                        int nodeIndex = _dictionaryNodes[key];

                        if (nodeIndex > index)
                        {
                            nodeIndex--;
                        }

                        _changedDictionary.Add(key, nodeIndex);
                    }
                    this._dictionaryNodes = _changedDictionary;

                    this._dictionaryNodes.Remove(node.Address?.ToString() + node.IsReplica.ToString());
                    // The title is removed at the same position so the labels stay aligned with
                    // the remaining bars.
                    this._lstNodeTitle.RemoveAt(index);
                    zedGraphControl.GraphPane.XAxis.Scale.TextLabels = this._lstNodeTitle.ToArray();
                    zedGraphControl.AxisChange();
                }
            }


        }

        /// <summary>
        /// Rebuilds the chart layout only when the configured time interval differs from the
        /// current one.
        /// </summary>
        public override void UpdateSettings(Alachisoft.NCMonitor.Components.DOM.Preferences.PreferenceConfig preferenceConfig)
        {
            base.UpdateSettings(preferenceConfig);
            if (this.TimeInterval != graphOptionConfig.TimeInterval)
            {
                this.TimeInterval = graphOptionConfig.TimeInterval;
                SetGraphLayout();
            }
        }

        /// <summary>
        /// Reading this property throws, so this widget offers only the node-left notification.
        /// </summary>
        public WidgetNodeRemoved OnNodeRemoved
        {
            get { throw new Exception("The method or operation is not implemented."); }

        }



        #region	/                 --- Windows Form Designer ---                /
        private System.ComponentModel.IContainer components;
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
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CacheSizeGraphWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 226);
            this.Name = "CacheSizeGraphWidgetFormBase";
            this.Text = "CacheSizeGraphWidgetFormBase";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
