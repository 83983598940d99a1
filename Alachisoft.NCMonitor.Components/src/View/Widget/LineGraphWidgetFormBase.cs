/*
 * Plots one live time-series line per cluster node and client context on a ZedGraph chart. Points
 * arrive through OnDrawPoint, or through OnDrawIndexSize, which simply forwards to it. OnDrawPoint
 * marshals onto the UI thread, creates a curve the first time a key is seen, appends the point,
 * and slides the X window forward. It also rescales the Y axis when autoscale is on.
 * OnNodeLeftHandler removes a node's curve and renumbers the stored curve indices. Both paths lock
 * the same object, and SetGraphLayout clears every point list under that lock.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using ZedGraph;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCache.Common;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Net;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public partial class LineGraphWidgetFormBase : GraphWidgetFormBase, IGraphWidget, IClusterWidget, ILuceneIndexSizeWidget
    {
        #region fields

        /// <summary>
        /// Guards the two dictionaries, the curve list and _counter; derived classes get it through
        /// SyncLock.
        /// </summary>
        private object _syncLock = new object();

        private DateTime _startDateTime;
     
        /// <summary>
        /// Holds one point list per node-plus-client-context key; a curve's list is the same
        /// instance that was handed to AddCurve.
        /// </summary>
        private Dictionary<string, PointPairList> _dictionaryNodes = new Dictionary<string, PointPairList>();
        /// <summary>
        /// Maps the same key to the curve's position in CurveList, so these positions must stay in
        /// step with CurveList after every removal.
        /// </summary>
        private Dictionary<string, int> _dictionaryCurveItem = new Dictionary<string,int>();
        private WidgetNodeLeft _nodeLeft;
        #endregion

        #region Constructor
        public LineGraphWidgetFormBase():base()
        {
            this.InitializeComponent();
        }

        protected override void SetGraphLayout()
        {
            lock (_syncLock)
            {
                base.SetGraphLayout();
                foreach (PointPairList list in _dictionaryNodes.Values)
                {
                    list.Clear();
                }
                GraphPane pane = zedGraphControl.GraphPane;
                pane.YAxis.Scale.Min = 0;
                
                // The visible window runs from the start time to TimeInterval minutes later.
                pane.XAxis.Scale.Min = new XDate(_startDateTime.Year, _startDateTime.Month, _startDateTime.Day, _startDateTime.Hour, _startDateTime.Minute, _startDateTime.Second);
                pane.XAxis.Scale.Max = new XDate(_startDateTime.Year, _startDateTime.Month, _startDateTime.Day,
                    _startDateTime.Hour, _startDateTime.Minute + TimeInterval, _startDateTime.Second);

                pane.XAxis.Type = AxisType.Date;
                pane.XAxis.Scale.Format = "HH:mm:ss";
                _counter = 1;

                // Setting the Y minimum to -2 and crossing the X axis at -2 lifts zero-valued
                // points off the axis line so they stay visible.
                pane.YAxis.Scale.Min = -2;
                zedGraphControl.GraphPane.YAxis.Scale.MaxGrace = 1;
                pane.YAxis.Color = System.Drawing.Color.Transparent;
                pane.XAxis.CrossAuto = false;
                pane.XAxis.Cross = -2;
                zedGraphControl.AxisChange();
            }
        }

        #endregion

        #region INodeWidget Members
        public WidgetNodeLeft OnNodeLeft
        {
            get
            {
                if (_nodeLeft == null)
                {
                    // The delegate is created once and cached, so every caller gets the same
                    // instance.
                    _nodeLeft = new WidgetNodeLeft(this.OnNodeLeftHandler);
                }
                return this._nodeLeft;
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>An index size (MB) is drawn as any other point of the graph.</summary>
        public void OnDrawIndexSize(object sender, GraphEventArgs e)
        {
            OnDrawPoint(sender, e);
        }

        #region INodeWidget Event Handlers
        private int _counter = 1;
        public virtual void OnDrawPoint(object sender, GraphEventArgs e)
        {
            // Points arrive on polling threads; the graph is changed on the window's own thread.
            if (this.InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread and returns at once, so the point
                // is drawn later, not before this method returns.
                this.BeginInvoke(new DrawPoint(OnDrawPoint), sender, e);
                return;
            }
            lock (_syncLock)
            {

                var node = e.Node;

                if (e != null && e.IsReplica)
                {
                    return;
                }

                if (e.ClientContext == null)
                {
                    e.ClientContext = "";
                }
                try
                {
                    // For non-IP stats sources the node is resolved to a host name for the curve
                    // label only; if the lookup fails, the raw node string is used. The dictionary
                    // key always uses e.Node.
                    if (!e.IfStatsSourceIP)
                    {
                        node = Dns.GetHostEntry(e.Node).HostName;
                    }
                }
                catch (Exception)
                {
                    node = e.Node;
                }
                PointPairList nodeData;
                if (!_dictionaryNodes.TryGetValue(e.Node + e.ClientContext, out nodeData))
                {
                    nodeData = new PointPairList();
                    // A new key gets a list, a curve and its index together; the index is the last
                    // slot because AddCurve appends.
                    _dictionaryNodes.Add(e.Node + e.ClientContext, nodeData);
                    zedGraphControl.GraphPane.AddCurve(node, nodeData, NodeColorPicker.GetColor(e.Node + e.ClientContext), SymbolType.None);
                    _dictionaryCurveItem.Add(e.Node + e.ClientContext, zedGraphControl.GraphPane.CurveList.Count - 1);
                }

                // The X value is the current time truncated to whole seconds.
                double x = new XDate(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day,
                System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);

                nodeData.Add(x, e.Value);

                if (DashboardContextSettings.IsDashboardActive)
                {

                    // Once now passes the window's right edge, the window is reset to the last
                    // TimeInterval minutes ending now.
                    if (zedGraphControl.GraphPane.XAxis.Scale.Max < x)
                    {
                        zedGraphControl.GraphPane.XAxis.Scale.Min = new XDate(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day,
                       System.DateTime.Now.Hour, System.DateTime.Now.Minute - TimeInterval, System.DateTime.Now.Second);
                        zedGraphControl.GraphPane.XAxis.Scale.Max = new XDate(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day,
                        System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);
                    }

                    if (ItemConfiguration.GraphSettings.YAxis.AutoScale)
                    {
                        // If the value reaches the current maximum, ZedGraph recomputes the
                        // maximum and 10 units of headroom are added. For example, with a
                        // configured maximum of 100 and a value of 120, an auto maximum of 140
                        // becomes 150.
                        if (e.Value >= zedGraphControl.GraphPane.YAxis.Scale.Max)
                        {
                            zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = true;
                            zedGraphControl.AxisChange();
                            zedGraphControl.GraphPane.YAxis.Scale.Max = zedGraphControl.GraphPane.YAxis.Scale.Max + 10;

                            zedGraphControl.AxisChange();
                        }
                        else if (zedGraphControl.GraphPane.YAxis.Scale.Max <= ItemConfiguration.GraphSettings.YAxis.Max)
                        {
                            // Otherwise the axis is pinned back to the configured maximum whenever
                            // the current maximum is no larger than it.
                            zedGraphControl.GraphPane.YAxis.Scale.Max = ItemConfiguration.GraphSettings.YAxis.Max;
                            zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = false;
                            zedGraphControl.AxisChange();
                        }
                        // _counter counts points from all curves together. On the 60th point the
                        // auto maximum is recomputed and clamped up to the configured value, then
                        // the counter restarts at 1.
                        if (_counter % 60 == 0 || _counter > 60)
                        {
                            zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = true;
                            zedGraphControl.AxisChange();

                            if (zedGraphControl.GraphPane.YAxis.Scale.Max <= ItemConfiguration.GraphSettings.YAxis.Max)
                            {
                                zedGraphControl.GraphPane.YAxis.Scale.Max = ItemConfiguration.GraphSettings.YAxis.Max;
                                zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = false;
                                zedGraphControl.AxisChange();
                            }

                            _counter = 1;
                        }

                    }
                    _counter++;
                }

                // At most one expired point is dropped per call, and only from the list of the
                // node that just reported.
                if ((nodeData as PointPairList)[0].X < zedGraphControl.GraphPane.XAxis.Scale.Min)
                {
                    (nodeData as PointPairList).RemoveAt(0);
                }
            }

        }

        protected virtual void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            lock (_syncLock)
            {
                if (args.ClientContext == null)
                {
                    args.ClientContext = "";
                }
                PointPairList nodeData;
                int itemNumber;
                // A curve is only found when the IP address text plus client context equals the
                // e.Node plus client context key used when it was drawn.
                if (_dictionaryCurveItem.TryGetValue(args.Node.Address.IpAddress.ToString() + args.ClientContext, out itemNumber))
                {
                    zedGraphControl.GraphPane.CurveList.RemoveAt(itemNumber);
                    Dictionary<string, int> tempCurveNumber = new Dictionary<string, int>();
                    // Removing curve N shifts later curves down by one, so stored indices above N
                    // are decremented. For example, with A=0, B=1 and C=2, removing B makes C=1.
                    foreach (string key in _dictionaryCurveItem.Keys)
                    {
                        int value = _dictionaryCurveItem[key];
                        if (value > itemNumber)
                        {
                            value--;
                        }
                        tempCurveNumber.Add(key, value);
                    }
                    _dictionaryCurveItem = tempCurveNumber;
                    _dictionaryCurveItem.Remove(args.Node.Address.IpAddress.ToString() + args.ClientContext);

                }

                if (_dictionaryNodes.TryGetValue(args.Node.Address.IpAddress.ToString() + args.ClientContext, out nodeData))
                {
                    _dictionaryNodes.Remove(args.Node.Address.IpAddress.ToString() + args.ClientContext);
                }


            }
        }
        LineItem _selectedLine;
        protected bool zedGraphControl_MouseDownEvent(ZedGraphControl sender, MouseEventArgs e)
        {
            // When highlighting is off, clicks are ignored.
            if (!graphOptionConfig.Hightlight)
                return false;

            GraphPane pane = sender.GraphPane;
            System.Drawing.PointF p = new System.Drawing.PointF(e.X, e.Y);

            CurveItem curve;
            int index;
            // Find the nearest point index
            if (pane.FindNearestPoint(p, out curve, out index))
            {
                // Only curves on the first Y axis with point-pair data are highlighted; the
                // previous selection is reset to width 1 and the new one is drawn at width 2.
                if (curve.Points is PointPairList && curve.YAxisIndex == 0)
                {
                    LineItem areaCurveToShow = (LineItem)curve;

                    if (_selectedLine != null)
                    {
                        _selectedLine.Line.Width = 1.0f;
                    }
                    _selectedLine = areaCurveToShow;
                    areaCurveToShow.Line.Width = 2.0f;
                    zedGraphControl.Invalidate();
                }
            }
            // Returning false lets ZedGraph carry on with its own mouse handling.
            return false;
        }

        public override void UpdateSettings(DOM.Preferences.PreferenceConfig preferenceConfig)
        {

            base.UpdateSettings(preferenceConfig);

            // Changing the interval re-runs SetGraphLayout, which clears all plotted points and
            // resets the X window.
            if (TimeInterval != graphOptionConfig.TimeInterval)
            {
                TimeInterval = graphOptionConfig.TimeInterval;
                this.SetGraphLayout();
            }


            if (!graphOptionConfig.Hightlight && _selectedLine != null)
            {
                _selectedLine.Line.Width = 1.0f;
                _selectedLine = null;
                zedGraphControl.Invalidate();
            }
            // With highlighting on, the first curve becomes the selected line.
            if (graphOptionConfig.Hightlight && zedGraphControl.GraphPane.CurveList.Count > 0)
            {
                _selectedLine = (LineItem)(zedGraphControl.GraphPane.CurveList[0]);
                _selectedLine.Line.Width = 2.0f;
                zedGraphControl.Invalidate();
            }
        }
        #endregion
        #region Other
        protected object SyncLock { get { return this._syncLock; } }

        /// <summary>
        /// Derived classes that replace this map must keep its indices matching CurveList.
        /// </summary>
        protected Dictionary<string, int> DictionaryCurveItem
        {
            get { return _dictionaryCurveItem; }
            set { _dictionaryCurveItem = value; }
        }

        protected Dictionary<string, PointPairList> DictionaryNodes
        {
            get
            {
                return _dictionaryNodes;
            }
        }
        #endregion

        #endregion
        #region IClusterWidget Members

        public DateTime GraphStartTime
        {
            get
            {
                return _startDateTime;
            }
            set
            {
                _startDateTime = value;
            }
        }

        public Alachisoft.NCMonitor.Components.Delegates.WidgetNodeRemoved OnNodeRemoved
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }
        #endregion


    }
}
