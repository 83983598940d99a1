/*
 * Base form for widgets built on a SuperList ListControl. It docks the control inside the
 * inherited fill panel with sorting, multi-select, a header section and a customize section
 * enabled.
 */
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.Model.Management;
using BinaryComponents.SuperList;
using BinaryComponents.SuperList.Sections;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;


namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class SPWidgetFormBase : ListWidgetFormBase
    {
        private System.ComponentModel.IContainer components;
        #region private members
        /// <summary>
        /// Protected so derived widgets can define columns and fill rows.
        /// </summary>
        protected BinaryComponents.SuperList.ListControl SuperListCtrl;
        #endregion Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public SPWidgetFormBase()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A new SectionFactory is assigned to the control here, ahead of its other settings.
        /// </summary>
        private void InitializeComponent()
        {
            SectionFactory sectionFactory1 = new SectionFactory();
            this.SuperListCtrl = new BinaryComponents.SuperList.ListControl();
            this.PnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // PnlFill
            // 
            this.PnlFill.Controls.Add(this.SuperListCtrl);
            // 
            // SuperListCtrl
            // 
            this.SuperListCtrl.AllowDrop = true;
            this.SuperListCtrl.AllowRowDragDrop = false;
            this.SuperListCtrl.AllowSorting = true;
            this.SuperListCtrl.AlternatingRowColor = System.Drawing.Color.Empty;
            this.SuperListCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SuperListCtrl.FocusedItem = null;
            this.SuperListCtrl.GroupSectionFont = null;
            this.SuperListCtrl.GroupSectionForeColor = System.Drawing.SystemColors.WindowText;
            this.SuperListCtrl.GroupSectionTextPlural = "Items";
            this.SuperListCtrl.GroupSectionTextSingular = "Item";
            this.SuperListCtrl.GroupSectionVerticalAlignment = BinaryComponents.WinFormsUtility.Drawing.GdiPlusEx.VAlignment.Top;
            this.SuperListCtrl.IndentColor = System.Drawing.Color.LightGoldenrodYellow;
            this.SuperListCtrl.Location = new System.Drawing.Point(0, 0);
            this.SuperListCtrl.MultiSelect = true;
            this.SuperListCtrl.Name = "SuperListCtrl";
            this.SuperListCtrl.SectionFactory = sectionFactory1;
            this.SuperListCtrl.SeparatorColor = System.Drawing.Color.FromArgb(((int)(((byte)(123)))), ((int)(((byte)(164)))), ((int)(((byte)(224)))));
            this.SuperListCtrl.ShowCustomizeSection = true;
            this.SuperListCtrl.ShowHeaderSection = true;
            this.SuperListCtrl.Size = new System.Drawing.Size(497, 195);
            this.SuperListCtrl.TabIndex = 0;
            // 
            // SPWidgetFormBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "SPWidgetFormBase";
            this.Text = "SPWidgetFormBase";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
