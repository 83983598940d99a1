namespace Alachisoft.NCMonitor.Components.View.Widget
{
    partial class ListWidgetFormBase
    {
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._pnlTop = new System.Windows.Forms.Panel();
            this._btnClose = new System.Windows.Forms.Button();
            this.toolStripList = new System.Windows.Forms.ToolStrip();
            this.toolStriplblHeader = new System.Windows.Forms.ToolStripLabel();
            this.PnlFill = new System.Windows.Forms.Panel();
            this._pnlTop.SuspendLayout();
            this.toolStripList.SuspendLayout();
            this.SuspendLayout();
            // 
            // _pnlTop
            // 
            this._pnlTop.Controls.Add(this.toolStripList);
            this._pnlTop.Controls.Add(this._btnClose);
            this._pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this._pnlTop.Location = new System.Drawing.Point(0, 0);
            this._pnlTop.Name = "_pnlTop";
            this._pnlTop.Size = new System.Drawing.Size(497, 23);
            this._pnlTop.TabIndex = 4;
            // 
            // _btnClose
            // 
            this._btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));

            this._btnClose.BackColor = System.Drawing.Color.Transparent;

            this._btnClose.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;

            this._btnClose.FlatAppearance.BorderSize = 0;
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Image = global::Alachisoft.NCMonitor.Components.Properties.Resources.btn_close_mouse_normal;
            this._btnClose.Location = new System.Drawing.Point(482, 2);
            this._btnClose.Margin = new System.Windows.Forms.Padding(0);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(10, 13);
            this._btnClose.TabIndex = 0;
            this._btnClose.UseVisualStyleBackColor = false;
            this._btnClose.MouseLeave += new System.EventHandler(this._btnClose_MouseLeave);
            this._btnClose.Click += new System.EventHandler(this._btnClose_Click);
            this._btnClose.MouseDown += new System.Windows.Forms.MouseEventHandler(this._btnClose_MouseDown);
            this._btnClose.MouseEnter += new System.EventHandler(this._btnClose_MouseEnter);
            // 
            // toolStripList
            // 
            this.toolStripList.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStripList.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStripList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStriplblHeader});
            this.toolStripList.Location = new System.Drawing.Point(0, 0);
            this.toolStripList.Name = "toolStripList";
            this.toolStripList.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.toolStripList.Size = new System.Drawing.Size(30, 25);
            this.toolStripList.TabIndex = 0;
            this.toolStripList.Text = "toolStripList";
            // 
            // toolStriplblHeader

            this.toolStriplblHeader.BackgroundImage = global::Alachisoft.NCMonitor.Components.Properties.Resources.Header;

            this.toolStriplblHeader.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;

            this.toolStriplblHeader.Name = "toolStriplblHeader";
            this.toolStriplblHeader.Size = new System.Drawing.Size(27, 22);
            this.toolStriplblHeader.Text = "Title";
            // 
            // PnlFill
            // 
            this.PnlFill.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PnlFill.Location = new System.Drawing.Point(0, 23);
            this.PnlFill.Name = "PnlFill";
            this.PnlFill.Size = new System.Drawing.Size(497, 195);
            this.PnlFill.TabIndex = 5;
            // 
            // ListWidgetFormBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);


            this.Controls.Add(this.PnlFill);
            this.Controls.Add(this._pnlTop);
            this.Name = "ListWidgetFormBase";
            this.Text = "ListFormBase";
            this._pnlTop.ResumeLayout(false);
            this._pnlTop.PerformLayout();
            this.toolStripList.ResumeLayout(false);
            this.toolStripList.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel _pnlTop;
        private System.Windows.Forms.Button _btnClose;
        protected System.Windows.Forms.ToolStripLabel toolStriplblHeader;
        protected System.Windows.Forms.ToolStrip toolStripList;
        public System.Windows.Forms.Panel PnlFill;
    }
}
