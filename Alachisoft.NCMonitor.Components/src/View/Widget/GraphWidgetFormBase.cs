/*
 * Hosts a ZedGraph chart that fills the form, plus a small close button anchored top-right, as a
 * base form for dashboard graph widgets. The protected virtual SetGraphLayout copies the title,
 * Y-axis scale and chart background from ItemConfiguration onto the chart pane, so
 * ItemConfiguration must be set before it runs. UpdateGraph only invalidates the control so it
 * repaints with its current data. UpdateSettings keeps the preference graph options for derived
 * forms. Pressing the close button disposes the widget, clears its configuration, notifies any
 * DashboardWidgetDisposing listener and then closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Common;
using Alachisoft.NCMonitor.Components.DOM.Preferences;
using Alachisoft.NCMonitor.Components.Properties;
using ZedGraph;


namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class GraphWidgetFormBase : WidgetFormBase
    {
        /// <summary>
        /// time interval. Time interval at which we take values.
        /// </summary>
        private int _timeInterval;

        /// <summary>
        /// Options updated according to preferences set
        /// </summary>
        protected GraphOptionsConfig graphOptionConfig;
        
        private IContainer components;
        public ZedGraphControl zedGraphControl;
        private Button _btnClose;

        public int TimeInterval { get { return this._timeInterval; } set { this._timeInterval = value; } }
        
        public override bool Default
        {
            get { return base.Default; }
            set
            {
                base.Default = value;
                // Default only ever hides the close button; setting Default back to false leaves
                // the button hidden.
                if (base.Default)
                    this._btnClose.Visible = false;
            }
        }
        
        /// <summary>
        /// initializing Grapn widget form
        /// </summary>
        public GraphWidgetFormBase()
        {
            InitializeComponent();
            // ZedGraph's Y major grid is turned on here, and both grids get the same light gray.
            zedGraphControl.GraphPane.YAxis.MajorGrid.IsVisible = true;
            zedGraphControl.GraphPane.XAxis.MajorGrid.Color = Color.LightGray;
            zedGraphControl.GraphPane.YAxis.MajorGrid.Color = Color.LightGray;
        }

        protected virtual void SetGraphLayout()
        {
            zedGraphControl.GraphPane.Title.Text = this.ItemConfiguration.Title;
            GraphPane pane = zedGraphControl.GraphPane;

            // These Y bounds are applied before the GraphSettings check, so an item with no
            // GraphSettings still gets a -2 to 100 scale; the -2 minimum keeps zero values just
            // above the bottom edge.
            pane.YAxis.Scale.Min = -2;
            //As default value.
            pane.YAxis.Scale.Max = 100;

            // Without GraphSettings the method stops here, leaving the X-axis title, legend border
            // and chart fill as they were.
            if (this.ItemConfiguration.GraphSettings == null)
                return;

            pane.XAxis.Title.Text = "";

            //As default value.
            pane.YAxis.Title.FontSpec.Size = 12;

            if (this.ItemConfiguration.GraphSettings.XAxis != null)
                pane.XAxis.Title.Text = this.ItemConfiguration.GraphSettings.XAxis.Title;

            if (this.ItemConfiguration.GraphSettings.YAxis != null)
            {
                pane.YAxis.Scale.Max = this.ItemConfiguration.GraphSettings.YAxis.Max;
                pane.YAxis.Scale.Format = this.ItemConfiguration.GraphSettings.YAxis.Format;
                pane.YAxis.Title.Text = this.ItemConfiguration.GraphSettings.YAxis.Title;

                // Mag is only overwritten when the setting is positive, so 0 or a negative value
                // keeps ZedGraph's own magnitude for the axis.
                if (this.ItemConfiguration.GraphSettings.YAxis.Mag > 0)
                    pane.YAxis.Scale.Mag = this.ItemConfiguration.GraphSettings.YAxis.Mag;

                // IsOmitMag is the inverse of MagTitle: MagTitle true shows the magnitude in the
                // axis title (e.g. "(10^3)"), false hides it.
                pane.YAxis.Title.IsOmitMag = !this.ItemConfiguration.GraphSettings.YAxis.MagTitle;
            }


            pane.Legend.Border.Color = Color.Transparent;
            if (this.ItemConfiguration.GraphSettings.BgColor != null)
            {
                Color col = Color.FromArgb(this.ItemConfiguration.GraphSettings.BgColor.Alpha, this.ItemConfiguration.GraphSettings.BgColor.Red, this.ItemConfiguration.GraphSettings.BgColor.Green, this.ItemConfiguration.GraphSettings.BgColor.Blue);
                // When Blend is false the chart gets a new solid Fill of this color. When Blend is
                // true only the color of the existing Fill changes, so its current fill type is
                // kept.
                if (!this.ItemConfiguration.GraphSettings.BgColor.Blend)
                    pane.Chart.Fill = new Fill(col);
                else
                {
                    pane.Chart.Fill.Color = col;
                }
            }
        }

        public override void UpdateSettings(PreferenceConfig preferenceConfig)
        {
            base.UpdateSettings(preferenceConfig);
            // Runs after the base update, so graphOptionConfig always holds the options from the
            // most recent preferences.
            graphOptionConfig = preferenceConfig.GraphOptions;
        }

        

        private void GraphWidgetFormBase_Activated(object sender, EventArgs e)
        {
            Console.WriteLine("activated");
        }

        private void GraphWidgetFormBase_Deactivate(object sender, EventArgs e)
        {
            Console.WriteLine("deactivated");
        }


        public void UpdateGraph()
        {
            this.zedGraphControl.Invalidate();
        }

        #region Form Events

        private void _btnClose_Click(object sender, EventArgs e)
        {

            this.DisposeWidget();
            // The configuration is cleared before DashboardWidgetDisposing is raised, so listeners
            // receive this form with DashboardItemConfiguration already null.
            this.DashboardItemConfiguration = null;
            if (this.DashboardWidgetDisposing != null)
            {
                this.DashboardWidgetDisposing(this);
            }
            Close();
        }

        /// <summary>
        /// The MouseDown, MouseLeave and MouseEnter handlers each swap the button image and reapply
        /// the same transparent, borderless flat styling that InitializeComponent sets.
        /// </summary>
        private void _btnClose_MouseDown(object sender, MouseEventArgs e)
        {
            _btnClose.Image = Resources.btn_close_mouse_down;

            _btnClose.BackColor = Color.Transparent;
            _btnClose.BackgroundImageLayout = ImageLayout.Stretch;
            _btnClose.FlatAppearance.BorderSize = 0;
        }
        private void _btnClose_MouseLeave(object sender, EventArgs e)
        {
            _btnClose.Image = Resources.btn_close_mouse_normal;

            _btnClose.BackColor = Color.Transparent;
            _btnClose.BackgroundImageLayout = ImageLayout.Stretch;
            _btnClose.FlatAppearance.BorderSize = 0;
        }

        private void _btnClose_MouseEnter(object sender, EventArgs e)
        {
            _btnClose.Image = Resources.btn_close_mouse_over;

            _btnClose.BackColor = Color.Transparent;
            _btnClose.BackgroundImageLayout = ImageLayout.Stretch;
            _btnClose.FlatAppearance.BorderSize = 0;
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components may be null here because this InitializeComponent is not the one in any
            // subclass; a null container is simply skipped.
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
            this.components = new System.ComponentModel.Container();
            this.zedGraphControl = new ZedGraph.ZedGraphControl();
            this._btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // zedGraphControl
            // 
            this.zedGraphControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.zedGraphControl.IsEnableHZoom = false;
            this.zedGraphControl.IsEnableVZoom = false;
            this.zedGraphControl.IsEnableWheelZoom = false;
            this.zedGraphControl.IsShowContextMenu = false;
            this.zedGraphControl.Location = new System.Drawing.Point(0, 0);
            this.zedGraphControl.Name = "zedGraphControl";
            this.zedGraphControl.ScrollGrace = 0;
            this.zedGraphControl.ScrollMaxX = 0;
            this.zedGraphControl.ScrollMaxY = 0;
            this.zedGraphControl.ScrollMaxY2 = 0;
            this.zedGraphControl.ScrollMinX = 0;
            this.zedGraphControl.ScrollMinY = 0;
            this.zedGraphControl.ScrollMinY2 = 0;
            this.zedGraphControl.Size = new System.Drawing.Size(497, 226);
            this.zedGraphControl.TabIndex = 0;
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
            // GraphWidgetFormBase
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 226);
            this.Controls.Add(this._btnClose);
            this.Controls.Add(this.zedGraphControl);
            this.Name = "GraphWidgetFormBase";
            this.Text = "GraphFormBase";
            this.Deactivate += new System.EventHandler(this.GraphWidgetFormBase_Deactivate);
            this.Activated += new System.EventHandler(this.GraphWidgetFormBase_Activated);
            this.ResumeLayout(false);

        }


        #endregion
    }
}
