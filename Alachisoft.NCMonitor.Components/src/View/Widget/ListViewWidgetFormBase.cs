/*
 * Base form for list-style widgets: it places a double-buffered ListView in Details view inside
 * the inherited fill panel, and derived forms add their columns and rows to it.
 */
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Widget.JVCache;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class ListViewWidgetFormBase : ListWidgetFormBase
    {
        private System.ComponentModel.IContainer components;
        #region Data Members

        /// <summary>
        /// Public so that derived widgets can add columns, rows and handlers directly.
        /// </summary>
        public ListViewDoubleBuffer listViewMonitor;

      
        #endregion


        #region constructor
        
        public ListViewWidgetFormBase()
        {
            this.InitializeComponent();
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
        /// The list is docked to fill PnlFill with grid lines and item tooltips turned on.
        /// </summary>
        private void InitializeComponent()
        {
            this.listViewMonitor = new Alachisoft.NCMonitor.Components.View.Widget.JVCache.ListViewDoubleBuffer();
            this.PnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // PnlFill
            // 
            this.PnlFill.Controls.Add(this.listViewMonitor);
            // 
            // listViewMonitor
            // 
            this.listViewMonitor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewMonitor.GridLines = true;
            this.listViewMonitor.Location = new System.Drawing.Point(0, 0);
            this.listViewMonitor.Name = "listViewMonitor";
            this.listViewMonitor.Size = new System.Drawing.Size(497, 195);
            this.listViewMonitor.TabIndex = 3;
            this.listViewMonitor.UseCompatibleStateImageBehavior = false;
            this.listViewMonitor.View = System.Windows.Forms.View.Details;
            this.listViewMonitor.ShowItemToolTips = true;
            // 
            // ListViewWidgetFormBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "ListViewWidgetFormBase";
            this.Text = "ListViewWidgetFormBase";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
