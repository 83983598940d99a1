using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.DOM.Dashboard;
using Alachisoft.NCMonitor.Components.DOM.Preferences;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Provider;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using Alachisoft.NCMonitor.Components.View.Widget;

namespace Alachisoft.NCMonitor
{
    /// <summary>
    /// Connects to a cache on a server and shows the configured widgets in one window; the graphs
    /// are redrawn every second. Usage: NCMonitor server cache
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: NCMonitor <server> <cache>");
                return 1;
            }

            ClusterManager manager = new ClusterManager(args[1]);
            manager.MonitorID = args[1].ToLower() + "_" + args[0].ToLower() + "_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            ClusterManager.Instance = manager;
            manager.Initialize(new[] { args[0] });
            // Controllers take the running servers when they are made; the first poll finds them.
            for (int i = 0; i < 50 && manager.GetRunningServerNodes().Count == 0; i++)
                Thread.Sleep(100);

            Application.EnableVisualStyles();
            Form window = new Form { Text = "Monitor - " + args[1] + " on " + args[0], Width = 1000, Height = 640 };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            window.Controls.Add(grid);

            PreferenceConfig preferences = new PreferenceConfig { GeneralOptions = new GeneralOptionsConfig(), GraphOptions = new GraphOptionsConfig() };
            List<WidgetFormBase> widgets = new List<WidgetFormBase>();
            foreach (ItemConfig item in ViewItemProvider.Items)
            {
                WidgetFormBase widget = (WidgetFormBase)Activator.CreateInstance(System.Reflection.Assembly.Load(item.AssemblyName).GetType(item.ClassName, true));
                widget.TopLevel = false;
                widget.FormBorderStyle = FormBorderStyle.None;
                widget.Dock = DockStyle.Fill;
                widget.DashboardContextSettings = new DashboardContext { IsDashboardActive = true };
                widget.DashboardItemConfiguration = new DashboardItemConfig { Name = item.Name };
                grid.Controls.Add(widget);
                widget.Show();
                if (widget is IGraphWidget graph)
                    graph.GraphStartTime = DateTime.Now;
                widget.InitializeWidget(item);
                widget.UpdateSettings(preferences);
                widgets.Add(widget);
            }
            grid.RowCount = (widgets.Count + 1) / 2;
            for (int i = 0; i < grid.ColumnCount; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < grid.RowCount; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / grid.RowCount));

            System.Windows.Forms.Timer redraw = new System.Windows.Forms.Timer { Interval = 1000 };
            redraw.Tick += (s, e) => widgets.ForEach(w => (w as GraphWidgetFormBase)?.UpdateGraph());
            redraw.Start();
            window.FormClosing += (s, e) =>
            {
                redraw.Stop();
                DisposeOnWindows.Dispose = true;
                widgets.ForEach(w => w.DisposeWidget());
                manager.UnInitialize();
                manager.Dispose();
            };
            Application.Run(window);
            return 0;
        }
    }
}
