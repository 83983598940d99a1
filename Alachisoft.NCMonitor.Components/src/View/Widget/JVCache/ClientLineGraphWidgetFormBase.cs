/*
 * Removes a departing client's line from a ZedGraph chart and keeps the base class's
 * key-to-curve-index map in step. Curves and point lists are keyed by the client's IP, taken from
 * its client ID, followed by the event's client context. The removal runs under the base SyncLock.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using ZedGraph;

using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using Alachisoft.NCMonitor.Components.DOM.Preferences;


namespace Alachisoft.NCMonitor.Components.View.Widget.JVCache
{
    public class ClientLineGraphWidgetFormBase : LineGraphWidgetFormBase
    {
        private System.ComponentModel.IContainer components;

     
        public string GetClientIp(Node clientNode)
        {
            return ((ClientNode)clientNode).ClientID.Split(':')[1];
        }

        public ClientLineGraphWidgetFormBase()
          : base()
        {
             
        }
        #region Client Graph
        protected override void OnNodeLeftHandler(object sender, NodeEventArgs args)
        {
            lock (SyncLock)
            {
                PointPairList points;
                int index;
                string key = GetClientIp(args.Node);
                if (DictionaryCurveItem.TryGetValue(key+args.ClientContext, out index))
                {
                    // RemoveAt shifts every later curve down one slot, so stored indexes above the
                    // removed one are decremented. With curves at 0, 1 and 2 and curve 1 removed,
                    // the entry for 2 becomes 1. The removed key is copied over as well and then
                    // dropped.
                    zedGraphControl.GraphPane.CurveList.RemoveAt(index);
                    Dictionary<string, int> indexes = new Dictionary<string, int>();
                    foreach (string hexKey in DictionaryCurveItem.Keys)
                    {
                        int curveIndex = DictionaryCurveItem[hexKey];
                        if (curveIndex > index)
                            curveIndex--;
                        indexes.Add(hexKey, curveIndex);
                    }
                    DictionaryCurveItem = indexes;
                    DictionaryCurveItem.Remove(key+args.ClientContext);
                }
                if (DictionaryNodes.TryGetValue(key+args.ClientContext, out points))
                {
                    DictionaryNodes.Remove(key+args.ClientContext);
                }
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
        /// Sizes the chart to the form and routes mouse-down events on it to
        /// zedGraphControl_MouseDownEvent.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // zedGraphControl
            // 
            this.zedGraphControl.Size = new System.Drawing.Size(497, 229);
            this.zedGraphControl.MouseDownEvent += new ZedGraph.ZedGraphControl.ZedMouseEventHandler(zedGraphControl_MouseDownEvent);
            // 
            // LineGraphWidgetFormBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 229);
            this.Name = "LineGraphWidgetFormBase";
            this.Text = "LineGraphFormBase";
            this.ResumeLayout(false);

        }
    }
}
