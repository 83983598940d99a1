/*
 * Starts a monitor for one cache on one server and shows every configured widget in a single
 * window until it is closed. The cluster manager is built, published as ClusterManager.Instance
 * and initialized before any widget exists, because the widgets' controllers read that shared
 * instance. Each widget is then created by reflection, embedded in a grid cell, given its saved
 * dashboard settings and default preferences, and initialized. A UI timer redraws the graph
 * widgets each second, and closing the window stops the timer before the widgets and the manager
 * are torn down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Alachisoft.NCache.Common.Configuration;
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
            // args[0] is the server and args[1] the cache; with fewer than two arguments nothing
            // is created and the exit code is 1.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: NCMonitor <server> <cache>");
                return 1;
            }

            ClusterManager manager = new ClusterManager(args[1]);
            // For example, cache "Demo" on server "Node1" in process 4242 gives "demo_node1_4242".
            manager.MonitorID = args[1].ToLower() + "_" + args[0].ToLower() + "_" + System.Diagnostics.Process.GetCurrentProcess().Id;
            // Published before Initialize and before any widget is made, since controllers reach
            // the manager only through ClusterManager.Instance.
            ClusterManager.Instance = manager;
            manager.Initialize(new[] { args[0] });
            // Controllers take the running servers when they are made; the first poll finds them.
            for (int i = 0; i < 50 && manager.GetRunningServerNodes().Count == 0; i++)
                Thread.Sleep(100);

            // The wait above lasts at most 50 polls of 100 ms, about 5 seconds; if no server is
            // running by then, the window is built anyway.
            Application.EnableVisualStyles();
            // Manual positioning lets Bounds take effect, so the window covers the primary
            // screen's working area.
            Form window = new Form { Text = "Monitor - " + args[1] + " on " + args[0], StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.WorkingArea };
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            window.Controls.Add(grid);

            PreferenceConfig preferences = new PreferenceConfig { GeneralOptions = new GeneralOptionsConfig(), GraphOptions = new GraphOptionsConfig(),
                SystemAlerts = new SystemAlertOptionsConfig { Sources = new[] { new SystemAlertSourceConfig { Name = "NCache" } } } };
            // Entries are looked up by item name without regard to case; an empty dictionary gives
            // every widget fresh settings.
            Dictionary<string, DashboardItemConfig> dashboard = LoadDashboard();
            List<WidgetFormBase> widgets = new List<WidgetFormBase>();
            foreach (ItemConfig item in ViewItemProvider.Items)
            {
                // GetType is called with throwOnError true, and the cast fails for a type that is
                // not a WidgetFormBase, so one bad item stops startup.
                WidgetFormBase widget = (WidgetFormBase)Activator.CreateInstance(System.Reflection.Assembly.Load(item.AssemblyName).GetType(item.ClassName, true));
                // A form must not be top-level to be added to another control's Controls
                // collection.
                widget.TopLevel = false;
                widget.FormBorderStyle = FormBorderStyle.None;
                widget.Dock = DockStyle.Fill;
                widget.DashboardContextSettings = new DashboardContext { IsDashboardActive = true };
                DashboardItemConfig settings;
                widget.DashboardItemConfiguration = dashboard.TryGetValue(item.Name, out settings) ? settings : new DashboardItemConfig { Name = item.Name };
                GroupBox box = new GroupBox { Text = item.Title, Dock = DockStyle.Fill };
                box.Controls.Add(widget);
                grid.Controls.Add(box);
                widget.Show();
                // The widget's window is made before its controllers start: they post what they
                // collect to it from their own threads.
                IntPtr handle = widget.Handle;
                if (widget is IGraphWidget graph)
                    graph.GraphStartTime = DateTime.Now;
                // InitializeWidget runs after the handle and graph start time are set, and
                // UpdateSettings follows with the shared preferences.
                widget.InitializeWidget(item);
                widget.UpdateSettings(preferences);
                widgets.Add(widget);
                Console.WriteLine("Showing " + item.Name + ": " + widget.GetType().FullName);
            }
            // The row count rounds up, for example (6 + 3) / 4 = 2 rows for 6 widgets; the last of
            // those 6 then spans 4 - (5 % 4) = 3 columns.
            grid.RowCount = (widgets.Count + grid.ColumnCount - 1) / grid.ColumnCount;
            // The last widget takes what its row leaves free.
            if (widgets.Count > 0)
                grid.SetColumnSpan(widgets[widgets.Count - 1].Parent, grid.ColumnCount - (widgets.Count - 1) % grid.ColumnCount);
            // Percent columns share the width in proportion, so four equal 50 percent styles give
            // each column a quarter.
            for (int i = 0; i < grid.ColumnCount; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < grid.RowCount; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / grid.RowCount));

            // A Windows Forms timer ticks on the UI thread, so UpdateGraph runs there; widgets
            // that are not GraphWidgetFormBase become null and are skipped.
            System.Windows.Forms.Timer redraw = new System.Windows.Forms.Timer { Interval = 1000 };
            redraw.Tick += (s, e) => widgets.ForEach(w => (w as GraphWidgetFormBase)?.UpdateGraph());
            redraw.Start();
            // The timer is stopped first so no redraw reaches a disposed widget, and the manager
            // is shut down only after every widget is disposed.
            window.FormClosing += (s, e) =>
            {
                redraw.Stop();
                DisposeOnWindows.Dispose = true;
                widgets.ForEach(w => w.DisposeWidget());
                manager.UnInitialize();
                manager.Dispose();
            };
            // Blocks until the window closes; 0 is returned after the closing handler has run.
            Application.Run(window);
            return 0;
        }

        /// <summary>The saved settings of the items (config/ncmonitor-dashboard.xml), by item name; none when the file is missing.</summary>
        private static Dictionary<string, DashboardItemConfig> LoadDashboard()
        {
            Dictionary<string, DashboardItemConfig> items = new Dictionary<string, DashboardItemConfig>(StringComparer.OrdinalIgnoreCase);
            // Resolved from the application's base directory, so the current working directory
            // does not matter.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "ncmonitor-dashboard.xml");
            if (!File.Exists(file))
                return items;
            ConfigurationBuilder builder = new ConfigurationBuilder(file);
            builder.RegisterRootConfigurationObject(typeof(DashboardConfig));
            builder.ReadConfiguration();
            // A null configuration or item list counts as empty, and a later entry with the same
            // name overwrites an earlier one.
            foreach (object root in builder.Configuration ?? new object[0])
                foreach (DashboardItemConfig item in ((DashboardConfig)root).Items ?? new DashboardItemConfig[0])
                    items[item.Name] = item;
            return items;
        }
    }

    /// <summary>The dashboard's settings file: one entry per item that keeps settings.</summary>
    [ConfigurationRoot("monitor-dashboard-config")]
    public class DashboardConfig
    {
        /// <summary>
        /// Each dashboard-item section of the file becomes one element of Items.
        /// </summary>
        [ConfigurationSection("dashboard-item")]
        public DashboardItemConfig[] Items { get; set; }
    }
}
