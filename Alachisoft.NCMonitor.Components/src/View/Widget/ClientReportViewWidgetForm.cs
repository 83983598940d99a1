using System.ComponentModel;
using System.Windows.Forms;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Report view widget for clients. It uses the shared report base with the replica option
    /// hidden.
    /// </summary>
    public class ClientReportViewWidgetForm : ReportViewWidgetFormBase
    {
        private IContainer components;

        public ClientReportViewWidgetForm()
        {
            this.InitializeComponent();
            Label.Text = "Client Report View";
            // Called after InitializeComponent, so the base controls exist before they are
            // changed.
            HideReplicaOption();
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
            this._pnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlFill
            // 
            this._pnlFill.Size = new System.Drawing.Size(497, 195);
            // 
            // ClientReportViewWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Cursor = System.Windows.Forms.Cursors.Default;
            this.Name = "ClientReportViewWidgetForm";
            this.Text = "ClientReportViewWidgetForm";
            this._pnlFill.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
