/*
 * Provides the server report view widget: a ReportViewWidgetFormBase whose label reads "Server
 * Report View", with no behavior of its own beyond designer layout and disposal.
 */
using System;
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
    public class ServerReportViewWidgetForm : ReportViewWidgetFormBase
    {
        private System.ComponentModel.IContainer components;

        #region	/                     --- Constructors ---           /

        public ServerReportViewWidgetForm()
        {
            // 
            // Required for Windows Form Designer support
            // 
            this.InitializeComponent();
            // Set after InitializeComponent, since the label belongs to the base form and the
            // designer code here does not touch it.
            this.Label.Text = "Server Report View";
        }

        #endregion

        #region	/               --- IDisposable Implementation ---               /

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose call; the base form
            // then releases the rest.
            if (disposing && ( this.components != null ))
                this.components.Dispose();

            base.Dispose(disposing);
        }

        #endregion

        #region	/                 --- Windows Form Designer ---                /

        /// <summary>
        /// This method is required for Windows Forms designer support
        /// </summary>
        private void InitializeComponent()
        {
            this._pnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // _pnlFill
            // 
            this._pnlFill.Size = new System.Drawing.Size(497, 218);
            // 
            // ServerReportViewWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "ServerReportViewWidgetForm";
            this.Text = "ServerReportViewWidgetForm";
            this._pnlFill.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
