/*
 * Hosts the Windows System Monitor ActiveX control as a dashboard widget and keeps its display
 * type and counter paths in the item's PerfConfig. On Load, the saved display type and counters
 * are applied, or a processor-time counter is added when no config exists. UpdateConfig copies the
 * control's current state back into the config. The base class's DisposeWidget sets PerfConfig to
 * null, so values written by UpdateConfig stay in the config only until the widget is disposed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.DOM.Dashboard;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Common;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class PerfmonWidgetForm : WidgetFormBase
    {
        public PerfmonWidgetForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes the display type and every counter path into PerfConfig, creating it if needed;
        /// with no counters it clears PerfCounter instead. The control's Counters collection is
        /// indexed from 1, so slot i takes counter i + 1: with three counters, slots 0 to 2 take
        /// counters 1 to 3.
        /// </summary>
        public override void UpdateConfig()
        {
            base.UpdateConfig();

            if (axSystemMonitorPerfmon.Counters.Count > 0)
            {
                if (DashboardItemConfiguration.PerfConfig == null)
                    DashboardItemConfiguration.PerfConfig = new PerfmonConfig();

                DashboardItemConfiguration.PerfConfig.ViewType = (int)this.axSystemMonitorPerfmon.DisplayType;
                DashboardItemConfiguration.PerfConfig.PerfCounter = new PerfmonWidgetCounterConfig[axSystemMonitorPerfmon.Counters.Count];

                SystemMonitor.ICounters counters = this.axSystemMonitorPerfmon.Counters;
                for (int i = 0; i < axSystemMonitorPerfmon.Counters.Count; i++)
                {
                    DashboardItemConfiguration.PerfConfig.PerfCounter[i] = new PerfmonWidgetCounterConfig();
                    DashboardItemConfiguration.PerfConfig.PerfCounter[i].Counter = axSystemMonitorPerfmon.Counters[i + 1].Path;
                }
            }
            else
            {
                if (DashboardItemConfiguration.PerfConfig != null)
                    DashboardItemConfiguration.PerfConfig.PerfCounter = null;
            }
        }

        /// <summary>
        /// Any exception while restoring is logged, and the widget keeps whatever display type and
        /// counters were applied before it.
        /// </summary>
        private void PerfmonWidgetForm_Load(object sender, EventArgs e)
        {
            try
            {
                if (DashboardItemConfiguration.PerfConfig == null)
                {
                    LoadDefaultCounter();
                }
                else
                {
                    this.axSystemMonitorPerfmon.DisplayType = (SystemMonitor.DisplayTypeConstants) DashboardItemConfiguration.PerfConfig.ViewType;

                    // A config with no counter list keeps the applied display type but adds no
                    // counters.
                    if (DashboardItemConfiguration.PerfConfig.PerfCounter == null)
                        return;

                    foreach (PerfmonWidgetCounterConfig counter in DashboardItemConfiguration.PerfConfig.PerfCounter)
                    {
                        this.axSystemMonitorPerfmon.Counters.Add(counter.Counter);
                    }
                }


            }
            catch (Exception ex)
            {
                Alachisoft.NCMonitor.Components.Util.ErrorLogger.WriteToLog(ex);
            }

        }

        /// <summary>
        /// Adds the total processor time counter and creates a config whose counter array has one
        /// slot per counter. The slots stay empty until UpdateConfig fills them with paths.
        /// </summary>
        private void LoadDefaultCounter()
        {
            if (DashboardItemConfiguration.PerfConfig == null)
            {
                DashboardItemConfiguration.PerfConfig = new PerfmonConfig();
                DashboardItemConfiguration.PerfConfig.ViewType = (int)this.axSystemMonitorPerfmon.DisplayType;
                this.axSystemMonitorPerfmon.Counters.Add(@"\Processor Information(_Total)\% Processor Time");
                DashboardItemConfiguration.PerfConfig.PerfCounter = new PerfmonWidgetCounterConfig[axSystemMonitorPerfmon.Counters.Count];
            }
        }

        #region	/                 --- Windows Form Designer ---                /
        private System.ComponentModel.IContainer components = null;
        protected AxSystemMonitor.AxSystemMonitor axSystemMonitorPerfmon;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PerfmonWidgetForm));
            this.axSystemMonitorPerfmon = new AxSystemMonitor.AxSystemMonitor();
            ((System.ComponentModel.ISupportInitialize)(this.axSystemMonitorPerfmon)).BeginInit();
            this.SuspendLayout();
            // 
            // axSystemMonitorPerfmon
            // 
            this.axSystemMonitorPerfmon.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axSystemMonitorPerfmon.Enabled = true;
            this.axSystemMonitorPerfmon.Location = new System.Drawing.Point(0, 0);
            this.axSystemMonitorPerfmon.Name = "axSystemMonitorPerfmon";
            this.axSystemMonitorPerfmon.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axSystemMonitorPerfmon.OcxState")));
            this.axSystemMonitorPerfmon.Size = new System.Drawing.Size(497, 226);
            this.axSystemMonitorPerfmon.TabIndex = 0;
            // 
            // PerfmonWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(497, 226);
            this.Controls.Add(this.axSystemMonitorPerfmon);
            this.Name = "PerfmonWidgetForm";
            this.Text = "Perfmon";
            this.Load += new System.EventHandler(this.PerfmonWidgetForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.axSystemMonitorPerfmon)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
