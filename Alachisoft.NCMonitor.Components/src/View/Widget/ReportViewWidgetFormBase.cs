/*
 * Shows performance counters in a grid with one row per counter and one column per cache server
 * node. Replica node columns can be shown or hidden. Counters are added by name and registered
 * with an IReportViewController, which delivers values through OnAddCounter and
 * OnAddCacheSizeCounter. Those calls post to the UI thread, where the handlers find the row
 * through _counters and the column through _serverNodes or _replicaServerNodes, then write the
 * formatted value. Node join and leave events add or remove columns, and removal rebuilds the
 * column index maps. A LogManager started from the toolbar or a schedule receives each displayed
 * value, and while logging is active, counters and log settings are locked. Controller must be set
 * before the form loads, because loading restores saved counters through AddCounter. DrawColumns
 * is meant to run once, before nodes join.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.Controller.NCache;
using System;
using System.ComponentModel;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Util;
using System.Drawing;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Dialogs;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.StatsLogging;
using System.Net;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats;
using Alachisoft.NCMonitor.Components.DOM.View;
using System.Linq;
namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class ReportViewWidgetFormBase : WidgetFormBase
    {
        /// <summary>
        /// Serializes the grid and the index maps across handlers and buttons. Every method that
        /// reads or rewrites a stored row or column index takes this lock first.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Maps a counter name to its grid row index. The map is kept equal to the row position by
        /// AddCounter and by the reindexing in _buttonRemoveCounter_Click.
        /// </summary>
        private Dictionary<string, int> _counters = new Dictionary<string, int>();

        /// <summary>
        /// Maps a regular node's IP string to its column index. RemoveNodeHandler rebuilds it from
        /// the grid after every column removal.
        /// </summary>
        private Dictionary<string, int> _serverNodes = new Dictionary<string, int>();
        /// <summary>
        /// Maps a replica node's IP string, without the "-replica" suffix, to its column index.
        /// Only the column name carries the suffix.
        /// </summary>
        private Dictionary<string, int> _replicaServerNodes = new Dictionary<string, int>();        
        /// <summary>
        /// When true, the remove-counter button is disabled on load.
        /// </summary>
        private bool _default;
        /// <summary>
        /// Starts false, so replica columns are hidden until Show Replicas is clicked.
        /// </summary>
        private bool _showReplicas;

        /// <summary>
        /// Set by the start button and OnLogStarted, and cleared by the stop button and OnLogEnded.
        /// While true, adding or removing counters and changing the schedule are refused with a
        /// message.
        /// </summary>
        private bool _isLogActive;

        /// <summary>
        /// Created on the first schedule click and reused afterwards.
        /// </summary>
        private ScheduleLogging scheduleLogging;

        /// <summary>
        /// Nothing in this class adds entries; the dictionary is exposed through EventCorrelators.
        /// OnRemoveNode tells every entry to unregister a departing node.
        /// </summary>
        private Dictionary<ItemConfig, StatisticsEventCorrelator> _eventsCorrelators = new Dictionary<ItemConfig, StatisticsEventCorrelator>();
        /// <summary>
        /// Set through the write-only Controller property. It is used for counter registration and
        /// for the cache name, node list and instance name given to the logger.
        /// </summary>
        IReportViewController _controller;

        /// <summary>
        /// Null until logging first starts. Each start, manual or scheduled, replaces it with a new
        /// instance.
        /// </summary>
        private LogManager _logManager;

        /// <summary>
        /// OnNodeLeft Event
        /// </summary>
        public event NodeLeft _nodeLeft;

        /// <summary>
        /// The counter list handed to LogManager.Initialize. Add and remove keep it in step with
        /// _counters.
        /// </summary>
        private List<ItemConfig> _itemConfigList = new List<ItemConfig>();

        /// <summary>
        /// Start of the scheduled logging window. StartFollowLogSchedule reads it through
        /// LogStartDateTime.
        /// </summary>
        private DateTime _logStartDateTime;

        /// <summary>
        /// End of the scheduled logging window, read through LogEndDateTime.
        /// </summary>
        private DateTime _logEndDateTime;

        /// <summary>
        /// Read once in DrawColumns. When true, column headers show the IP and no DNS lookup is
        /// made.
        /// </summary>
        private bool _statSourceIP;

        private IContainer components = null;
        /// <summary>
        /// Public, so code outside this class can reach the fill panel.
        /// </summary>
        public Panel _pnlFill;
        private Panel _pnlTop;
        private Panel _pnlContainer;
        private Panel _pnlDummyTop;
        private ToolStrip _toolStripReportView;
        private ToolStripButton _btnStartLogging;
        private ToolStripButton _btnStopLogging;
        private ToolStripButton _btnScheduleLogging;
        private ToolStripButton _btnRemoveCounter;
        private ToolStripLabel _lblReportViewTitle;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton _btnShowReplicas;
        private ToolStripButton _btnHideReplicas;
        private DataGridView _dataGridReportView;
        private Panel _pnlDummyLeft;

        /// <summary>
        /// The four delegates below carry arguments through BeginInvoke to the UI-thread handlers.
        /// </summary>
        private delegate void NodeJoinCallback(Node node);
        private delegate void RemoveNodeCallback(Node node);
        private delegate void AddCounterCallback(GraphEventArgs e, ItemConfig itemConfig);
        private delegate void AddSizeCounterCallback(CacheSizeEventArgs e, ItemConfig itemConfig);
        public ReportViewWidgetFormBase()
        {
            InitializeComponent();
            // Mono sizes a column to its text without the cells' padding and then cuts each
            // value and counter name to "...": a column is at least as wide as they need.
            _dataGridReportView.ColumnAdded += (s, e) => e.Column.MinimumWidth = e.Column.Index == 0 ? 170 : 110;
        }

        /// <summary>
        /// Marks the default widget, whose counters cannot be removed.
        /// </summary>
        public override bool Default
        {
            get
            {
                return _default;
            }
            set
            {
                _default = value;
            }
        }

        /// <summary>
        /// Public so the schedule dialog and other callers can read or change the logging state.
        /// </summary>
        public bool IsLoggingActive
        {
            get
            {
                return _isLogActive;
            }
            set
            {
                _isLogActive = value;
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers add and remove correlators directly.
        /// </summary>
        public Dictionary<ItemConfig, StatisticsEventCorrelator> EventCorrelators
        {
            get { return _eventsCorrelators; }
        }

        /// <summary>
        /// Hides the base event of the same name. Subscriptions go to the public _nodeLeft field of
        /// this class.
        /// </summary>
        public new event NodeLeft OnNodeLeft
        {
            add { _nodeLeft += value; }
            remove { _nodeLeft -= value; }
        }

        /// <summary>
        /// Exposes the title label so the owner can set the widget's heading.
        /// </summary>
        public ToolStripLabel Label
        {
            get {
                return _lblReportViewTitle;
            }
        }

        /// <summary>
        /// Write-only. The controller must be assigned before any counter is added.
        /// </summary>
        public IReportViewController Controller
        {
            set { _controller = value; }
        }

        /// <summary>
        /// Read by AdjustReplicas to choose whether replica columns are visible.
        /// </summary>
        public bool ShowReplica
        {
            get { return _showReplicas;  }
        }

        /// <summary>
        /// Add new Counter to the view in a separate row
        /// </summary>
        /// <param name="itemConfig">Configuration of the counter</param>
        public void AddCounter(ItemConfig itemConfig)
        {
            // Counters are frozen while logging, because the log manager was initialized with the
            // current counter list.
            if (IsLoggingActive)
            {
                MessageBox.Show("Logging is in progress, cannot add or drop counters. Please stop logging to add or drop counters.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            lock (_syncLock)
            {
                int index;
                // Counters are keyed by name, so adding the same counter twice does nothing. The
                // new row gets "---" in every node column until the first value arrives.
                if (!_counters.TryGetValue(itemConfig.Name, out index))
                {
                    // Rows are only appended here. The returned index is therefore the row's
                    // current position, and that index is what gets stored in _counters.
                    index = _dataGridReportView.Rows.Add();
                    _dataGridReportView.Rows[index].Tag = itemConfig;
                    _dataGridReportView.Rows[index].Cells[0].Value = itemConfig.ReportViewTitle;

                    // Starts at 1 to skip the counter-name column, so every node column present
                    // now gets a placeholder.
                    for (int i = 1; i < _dataGridReportView.ColumnCount; i++)
                    {
                        _dataGridReportView.Rows[index].Cells[i].Value = "---";
                    }

                    _counters.Add(itemConfig.Name, index);
                    // Registration happens after the row and dictionary entry exist, so a value
                    // that arrives early finds its row.
                    _controller.RegisterCounter(itemConfig, this);

                    _itemConfigList.Add(itemConfig);
                    // Widens columns to fit the new title. The minimum widths set in the
                    // constructor still apply.
                    _dataGridReportView.AutoResizeColumns();
                    _dataGridReportView.ClearSelection();
                }
            }
        }

        /// <summary>
        /// Call this once with the initial node list. Column 0 is always the counter-name column,
        /// and each node column's Tag records whether it is a replica. Columns are named by IP; the
        /// header shows the host name unless source-IP mode is on, and falls back to the IP when
        /// DNS lookup fails.
        /// </summary>
        public void DrawColumns(List<Node> nodes)
        {
            // Read before any column is built, so every header in this call uses the same naming
            // mode.
            _statSourceIP = CommonStatsCorrelator.Instance.IfSourceIP;
            //go through each node and draw its column
            _dataGridReportView.AutoGenerateColumns = true;

            // Added first, so node columns always start at index 1. RemoveNodeHandler's reindexing
            // loop relies on this.
            _dataGridReportView.Columns.Add("Counters", "Counters");
            _dataGridReportView.Columns[0].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _dataGridReportView.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            _dataGridReportView.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

            foreach (Node node in nodes)
            {
                // The IP string is the key in both node maps, whatever text the header shows.
                string serverName = node.Address.IpAddress.ToString();
                string columnText = serverName, columnName = serverName;

                // The reverse DNS lookup blocks the calling thread once for each node while
                // columns are drawn.
                try
                {
                    if (!_statSourceIP)
                        columnText = Dns.GetHostEntry(node.Address.IpAddress).HostName;
                }
                catch (Exception)
                {
                    columnText = serverName;
                }

                if (IsReplicaNode(node))
                {
                    columnText += "-replica";
                    columnName += "-replica";
                }

                // A node appearing twice in the list gets only one column, so the Add into the
                // dictionaries does not throw.
                if (!_dataGridReportView.Columns.Contains(columnName))
                {
                    // Columns.Add returns the new column's index, which becomes the stored index
                    // for this node.
                    int index = _dataGridReportView.Columns.Add(columnName, columnText);
                    // RemoveNodeHandler reads this Tag to decide which map the column belongs to
                    // and whether to strip the suffix.
                    _dataGridReportView.Columns[index].Tag = IsReplicaNode(node);
                    _dataGridReportView.Columns[index].SortMode = DataGridViewColumnSortMode.NotSortable;
                    _dataGridReportView.Columns[index].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    // The key is the bare IP, so a node and its replica share a key in different
                    // maps without conflict.
                    AddServerToList(serverName, index, IsReplicaNode(node));
                }
            }
            // Replica columns are hidden at first, because _showReplicas starts false.
            AdjustReplicas();            
        }

        public override void UpdateConfig()
        {
            base.UpdateConfig();

            // Only counter names are saved; row order follows dictionary enumeration. With no
            // counters, the saved list is cleared so that reload starts empty.
            if (_counters.Count > 0)
            {
                if (DashboardItemConfiguration.ReportViewConfig == null)
                    DashboardItemConfiguration.ReportViewConfig = new DOM.Dashboard.ReportViewConfig();

                // A fresh array replaces any earlier list on every call. With two counters, for
                // example, the array holds exactly two entries, in dictionary enumeration order.
                DashboardItemConfiguration.ReportViewConfig.Counter = new DOM.Dashboard.ReportViewCounterConfig[_counters.Count];
                int cnt = 0;
                foreach (KeyValuePair<string, int> counter in _counters)
                {
                    DOM.Dashboard.ReportViewCounterConfig configCounter = new DOM.Dashboard.ReportViewCounterConfig();
                    configCounter.Counter = counter.Key;

                    DashboardItemConfiguration.ReportViewConfig.Counter[cnt] = configCounter;

                    cnt++;
                }
            }
            else
            {
                if (DashboardItemConfiguration.ReportViewConfig != null)
                    DashboardItemConfiguration.ReportViewConfig.Counter = null;
            }
        }

        /// <summary>
        /// Logging is stopped when the widget is disposed, so the manager does not keep writing for
        /// a closed view.
        /// </summary>
        public override void DisposeWidget()
        {
            // Stop is called with this widget as the argument, the same one passed to Initialize
            // and Start.
            base.DisposeWidget();
            if (_logManager != null)
                _logManager.Stop(this);
            
        }

        /// <summary>
        /// Starts a LogManager limited to the LogStartDateTime to LogEndDateTime window, while the
        /// toolbar button starts one with no window. IsLoggingActive is not set here; OnLogStarted
        /// sets it.
        /// </summary>
        public void StartFollowLogSchedule()
        {
            try
            {
                if (IsLoggingActive)
                {
                    MessageBox.Show("Logging is in progress, cannot change log settings. Please stop logging to change log schedule settings.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // An existing scheduled logger is stopped before being replaced, so two managers
                // never log for this widget.
                if (_logManager != null && _logManager.IsScheduledLogging)
                    _logManager.Stop(this);

                _logManager = new LogManager(null);

                // The node list and counter list are taken as they are now, which is why counters
                // are frozen while logging.
                _logManager.Initialize(_controller.CacheName, _controller.GetNodes(), _itemConfigList, _controller.InstanceName, this);
                // Statistics are logged every 1000 ms.
                _logManager.LogInterval = 1000;
                _logManager.Start(LogStartDateTime, LogEndDateTime, this);
                
            }catch(Exception ex)
            {
                // On failure, the buttons and flag are reset to the idle state and any partly
                // started manager is stopped.
                _btnStartLogging.Visible = true;
                _btnStopLogging.Visible = false;
                MessageBox.Show("Unable to start logging due to following exception :\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                IsLoggingActive = false;

                if (_logManager != null)
                    _logManager.Stop(this);

                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Stops whichever manager exists, scheduled or not, but only when no run is marked active.
        /// </summary>
        public void StopFollowLogSchedule()
        {
            if (IsLoggingActive)
            {
                MessageBox.Show("Logging is in progress, cannot change log settings. Please stop logging to change log schedule settings.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_logManager == null)
                return;

            _logManager.Stop(this);
        }

        /// <summary>
        /// Set before StartFollowLogSchedule runs, because it is passed straight to
        /// LogManager.Start.
        /// </summary>
        public DateTime LogStartDateTime
        {
            get { return _logStartDateTime; }
            set { _logStartDateTime = value; }
        }

        /// <summary>
        /// Read together with LogStartDateTime when a scheduled run starts.
        /// </summary>
        public DateTime LogEndDateTime
        {
            get { return _logEndDateTime; }
            set { _logEndDateTime = value; }
        }

        /// <summary>
        /// Lets a derived widget remove both replica toggle buttons. The replica columns keep
        /// whatever visibility they had.
        /// </summary>
        protected void HideReplicaOption()
        {
            _btnHideReplicas.Visible = false;
            _btnShowReplicas.Visible = false;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so callers check first: DrawColumns by column
        /// name, NodeJoinHandler by map key.
        /// </summary>
        private void AddServerToList(string serverName, int columnIndex, bool isReplicaNode)
        {
            if (isReplicaNode)
            {
                _replicaServerNodes.Add(serverName, columnIndex);
            }
            else
            {
                _serverNodes.Add(serverName, columnIndex);
            }
        }

      

        /// <summary>
        /// Replica columns stay in the grid and are only shown or hidden. This keeps the column
        /// indexes stable when the replica toggle changes.
        /// </summary>
        private void AdjustReplicas()
        {
            lock (_syncLock)
            {
                // Visibility is set through the stored index, so the index maps must be current
                // before this runs.
                if (ShowReplica)
                {
                    foreach (KeyValuePair<string, int> replicaCol in _replicaServerNodes)
                    {
                        _dataGridReportView.Columns[replicaCol.Value].Visible = true;
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, int> replicaCol in _replicaServerNodes)
                    {
                        _dataGridReportView.Columns[replicaCol.Value].Visible = false;
                    }
                }

            }
        }

        /// <summary>
        /// Only a ServerNode can be a replica; any other Node type counts as a regular node.
        /// </summary>
        private bool IsReplicaNode(Node node)
        {
            if(node is ServerNode && ((ServerNode)node).IsReplica)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A new column is appended at the end, so existing indexes stay valid. It is filled with
        /// "---" for every existing row, and the running log is told about it, using the column
        /// name as the node key.
        /// </summary>
        private int OnNewNodeJoined(string serverName, string columnName, Dictionary<string, int> nodesDictionary, bool columnTag)
        {
            lock (_syncLock)
            {
                // Appending, rather than inserting, keeps every stored column index valid, so no
                // reindexing is needed on join.
                int columnIndex = _dataGridReportView.Columns.Add(columnName, columnName);
                _dataGridReportView.Columns[columnIndex].SortMode = DataGridViewColumnSortMode.NotSortable;
                _dataGridReportView.Columns[columnIndex].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dataGridReportView.Columns[columnIndex].Tag = columnTag;
                nodesDictionary.Add(serverName, columnIndex);

                for (int i = 0; i < _dataGridReportView.Rows.Count; i++)
                {
                    _dataGridReportView.Rows[i].Cells[columnIndex].Value = "---";
                }

                // A node joining during a run is passed to the logger under the column name, the
                // same key AddSizeCounterHandler uses for replica values.
                if (IsLoggingActive)
                    _logManager.OnNodeAdded(_controller.CacheName, columnName, this);

                return columnIndex;
            }
        }

        /// <summary>
        /// Saved counters are restored on load. The default widget's counters cannot be removed.
        /// </summary>
        private void ReportViewWidgetFormBase_Load(object sender, EventArgs e)
        {
            try
            {
                if (Default)
                {
                    _btnRemoveCounter.Enabled = false;
                }

                if (DashboardItemConfiguration.ReportViewConfig == null)
                    return;
                if (DashboardItemConfiguration.ReportViewConfig.Counter == null)
                    return;

                foreach (var item in DashboardItemConfiguration.ReportViewConfig.Counter)
                {
                    // Each saved name is resolved back to an ItemConfig. AddCounter ignores names
                    // already present, so duplicates in saved config add only one row.
                    ItemConfig itemConfig = ViewItemProvider.GetItem(item.Counter, false);
                    AddCounter(itemConfig);
                }
            }
            catch (Exception ex)
            {
                // One failing entry ends the loop, so the counters after it in the saved list are
                // not restored.
                ErrorLogger.WriteToLog(ex);
            }
        }

        public void OnRemoveNode(string cluster, Node node)
        {
            // The grid is only changed on the UI thread. Unregistering from the correlators runs
            // on the calling thread whether or not the column removal was marshalled.
            if (_dataGridReportView.InvokeRequired)
            {
                RemoveNodeCallback d = new RemoveNodeCallback(RemoveNodeHandler);

                // BeginInvoke returns at once, so the correlators below are unregistered before
                // the column is actually removed.
                BeginInvoke(d, new object[] { node });
            }
            foreach (KeyValuePair<ItemConfig, StatisticsEventCorrelator> pair in _eventsCorrelators)
                pair.Value.UnRegisterNode(cluster, node);
        }

        /// <summary>
        /// The join is handled only when called off the UI thread, via BeginInvoke; a call already
        /// on the UI thread adds no column.
        /// </summary>
        public void OnNodeJoin(string cluster, Node node)
        {
            if (_dataGridReportView.InvokeRequired)
            {
                NodeJoinCallback d = new NodeJoinCallback(NodeJoinHandler);
                BeginInvoke(d, new object[] { node });
            }
        }

        /// <summary>
        /// Values are posted asynchronously to the UI thread, and only when the caller is on
        /// another thread. The handler checks again that the counter row and node column still
        /// exist.
        /// </summary>
        public void OnAddCounter(object sender, GraphEventArgs e, ItemConfig itemConfig)
        {
            if (_dataGridReportView.InvokeRequired)
            {
                AddCounterCallback d = new AddCounterCallback(AddCounterHandler);
                BeginInvoke(d, new object[] { e, itemConfig });
            }
        }

        /// <summary>
        /// Same posting pattern as OnAddCounter, but one event carries sizes for several nodes.
        /// </summary>
        public void OnAddCacheSizeCounter(object sender, CacheSizeEventArgs e, ItemConfig itemConfig)
        {
            if (_dataGridReportView.InvokeRequired)
            {
                AddSizeCounterCallback d = new AddSizeCounterCallback(AddSizeCounterHandler);
                BeginInvoke(d, new object[] { e, itemConfig });
            }
        }

        /// <summary>
        /// Runs on the UI thread. e.Node is a map key: a bare IP for both regular and replica
        /// nodes, and e.IsReplica chooses the map.
        /// </summary>
        protected void AddCounterHandler(GraphEventArgs e, ItemConfig itemConfig)
        {
            lock (_syncLock)
            {
                int index;
                if (!_counters.TryGetValue(itemConfig.Name, out index))
                    return;

                int value;
                if(e.IsReplica)
                {
                    // For replica nodes, only these index and item-count counters are shown. Any
                    // other counter, or a replica with no column, is dropped without writing a
                    // value.
                    if ((!itemConfig.Name.Equals("item-count", StringComparison.InvariantCultureIgnoreCase)
                            && !itemConfig.Name.Equals("group-index-size", StringComparison.InvariantCultureIgnoreCase)
                            && !itemConfig.Name.Equals("eviction-index-size", StringComparison.InvariantCultureIgnoreCase)
                            && !itemConfig.Name.Equals("expiration-index-size", StringComparison.InvariantCultureIgnoreCase)
                            && !itemConfig.Name.Equals("query-index-size", StringComparison.InvariantCultureIgnoreCase))
                            || (!_replicaServerNodes.TryGetValue(e.Node, out value)))
                         return;
                }
                else
                {
                    if (!_serverNodes.TryGetValue(e.Node, out value))
                        return;
                }

                // A stored row or column index can be stale while a node or counter removal is
                // still queued, so out-of-range updates are skipped instead of throwing.
                if (index >= _dataGridReportView.Rows.Count || value >= _dataGridReportView.Columns.Count)
                    return;

                // Values are shown with three decimals; for example 12.5 is shown as "12.500",
                // using the current culture's decimal separator.
                _dataGridReportView.Rows[index].Cells[value].Value = e.Value.ToString("0.000");
                _counters[itemConfig.Name] = index;

                // Only values that reach a visible cell are logged, and the counter name is
                // attached so the log can match the value to its counter.
                if(_logManager != null && _logManager.IsRunning)
                {
                    e.Value = e.Value;
                    e.Counter = itemConfig.Name;
                    _logManager.OnLogStatistics(e);
                }
            }
        }

        /// <summary>
        /// CacheSize and Node are parallel lists. A null node is skipped, but its size entry still
        /// keeps its position, so the entries after it stay aligned with their nodes.
        /// </summary>
        protected void AddSizeCounterHandler(CacheSizeEventArgs e, ItemConfig itemConfig)
        {
            lock (_syncLock)
            {
                // Entry l of CacheSize belongs to Node[l], so both lists are read with the same
                // index. A missing row or column ends the whole update, not just this node.
                for (int l = 0; l < e.Node.Count; l++) 
                {
                    // Replica state comes from each ServerNode, not from a flag on the event as in
                    // AddCounterHandler.
                    ServerNode node = e.Node[l];
                    if (node != null)
                    {
                        int index;
                        if (!_counters.TryGetValue(itemConfig.Name, out index))
                            return;

                        string nodeName = node.Address.IpAddress.ToString();
                        int value;
                        if (node.IsReplica)
                        {
                            if (!(_replicaServerNodes.TryGetValue(node.Address.IpAddress.ToString(), out value)))
                                return;
                        }
                        else
                        {
                            if (!(_serverNodes.TryGetValue(node.Address.IpAddress.ToString(), out value)))
                                return;
                        }

                        if (index >= _dataGridReportView.Rows.Count || value >= _dataGridReportView.Columns.Count)
                            return;

                        // Same three-decimal format as AddCounterHandler.
                        _dataGridReportView.Rows[index].Cells[value].Value = e.CacheSize[l].ToString("0.000");
                        _counters[itemConfig.Name] = index;

                        // This handler checks IsLoggingActive, while AddCounterHandler checks
                        // _logManager.IsRunning.
                        if(IsLoggingActive)
                        {
                            GraphEventArgs cargs = new GraphEventArgs();
                            string name = node.Address.IpAddress.ToString();
                            // The log uses the grid column name as the node key, so replica values
                            // carry the same "-replica" suffix as their column.
                            if (node.IsReplica)
                                name += "-replica";
                            cargs.Node = name;
                            cargs.Counter = itemConfig.Name;
                            cargs.Value = e.CacheSize[l];
                            _logManager.OnLogStatistics(cargs);
                        }
                    }
                 }
                // Visibility is reapplied after each size update, using the current toggle state.
                AdjustReplicas();
            }
        }

        protected void RemoveNodeHandler(Node node)
        {
            lock (_syncLock)
            {
                // Null nodes are ignored because the handler is reached through BeginInvoke with
                // whatever node was passed in.
                if (node == null)
                    return;

                int nodeColumnIndex;
                // The bare IP is the map key; the column name adds "-replica" for replicas.
                string nodeName = node.Address.IpAddress.ToString();
                if (IsReplicaNode(node))
                {
                    if (!_replicaServerNodes.ContainsKey(nodeName))
                        return;
                    else
                    {
                        // Columns are removed by name, so a column already removed by another path
                        // is skipped without error.
                        if (_dataGridReportView.Columns.Contains(nodeName + "-replica"))
                            _dataGridReportView.Columns.Remove(nodeName + "-replica");
                        _replicaServerNodes.Remove(nodeName);
                    }
                }
                else if (!_serverNodes.TryGetValue(nodeName, out nodeColumnIndex))
                {
                    return;
                }
                else
                {
                    if (_dataGridReportView.Columns.Contains(nodeName))
                        _dataGridReportView.Columns.Remove(nodeName);
                    _serverNodes.Remove(nodeName);
                }

                // Removing a column shifts every later column left by one, so the stored column
                // indexes are rebuilt from the grid. Column 0 is the "Counters" label column and
                // is skipped. For example, with columns Counters, A, B, C, removing A leaves B at
                // 1 and C at 2.
                for (int index = 1; index < _dataGridReportView.ColumnCount; index++)
                {
                    // After the loop, each remaining column's map entry holds its new position.
                    // Entries are overwritten in place, and no new keys are created except from
                    // column names.
                    if (_dataGridReportView.Columns[index] != null)
                    {
                        nodeName = _dataGridReportView.Columns[index].Name;
                        bool isReplicaNode = false;
                        if (_dataGridReportView.Columns[index].Tag != null)
                            isReplicaNode = (bool)_dataGridReportView.Columns[index].Tag;
                        if (isReplicaNode)
                        {
                            // Replica column names are the server IP plus the 8-character
                            // "-replica" suffix, so this strips it to recover the dictionary key.
                            // A column's Tag must therefore be true only when its name carries
                            // that suffix.
                            nodeName = nodeName.Substring(0, nodeName.Length - 8);
                            _replicaServerNodes[nodeName] = index;
                        }
                        else
                            _serverNodes[nodeName] = index;
                    }
                }
                // Repaints so the shifted columns show at once.
                _dataGridReportView.Refresh();

                // The log is told about the removal only after the grid and index maps agree
                // again.
                if (IsLoggingActive)
                    _logManager.OnNodeRemoved(node, IsReplicaNode(node));
            }
        }

        protected void NodeJoinHandler(Node node)
        {
            lock (_syncLock)
            {
                // A node that already has a column is ignored, so repeated join events are
                // harmless.
                if (node == null)
                    return;

                // A replica and a regular node with the same IP get separate columns, because each
                // is checked in its own map.
                string serverName = node.Address.IpAddress.ToString();
                if (IsReplicaNode(node))
                {
                    if (!_replicaServerNodes.ContainsKey(node.Address.IpAddress.ToString()))
                        OnNewNodeJoined(serverName, serverName + "-replica", _replicaServerNodes, true);
                }
                else if (!_serverNodes.ContainsKey(node.Address.IpAddress.ToString()))
                    OnNewNodeJoined(serverName, serverName, _serverNodes, false);
            }
        }

        private void _btnStartLogging_Click(object sender, EventArgs e)
        {

            try
            {

                // The buttons switch before the logger starts, and the catch block switches them
                // back on failure.
                _btnStartLogging.Visible = false;
                _btnStopLogging.Visible = true;

                // A pending scheduled run is stopped first, so only the manual run logs for this
                // widget.
                if (_logManager != null && _logManager.IsScheduledLogging)
                    _logManager.Stop(this);

                _logManager = new LogManager(null);

                _logManager.Initialize(_controller.CacheName, _controller.GetNodes(), _itemConfigList, _controller.InstanceName, this);
                _logManager.LogInterval = 1000;
                // Start with no arguments begins logging immediately and runs with no end time.
                _logManager.Start();
                // The flag is set only after Start succeeds.
                IsLoggingActive = true;

            }
            catch (Exception ex)
            {
                _btnStartLogging.Visible = true;
                _btnStopLogging.Visible = false;
                MessageBox.Show("Unable to start logging due to following exception :\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                IsLoggingActive = false;

                if (_logManager != null)
                    _logManager.Stop(this);

                ErrorLogger.WriteToLog(ex);
            }
        }

        private void _btnStopLogging_Click(object sender, EventArgs e)
        {
            // The buttons are switched back even when no manager exists, so the toolbar returns to
            // idle.
            _btnStopLogging.Visible = false;
            _btnStartLogging.Visible = true;
            
            // With no manager, only the buttons are reset.
            if(_logManager == null)
                return;

            _logManager.Stop(this);
            // Cleared only after Stop returns. If Stop throws, the flag stays set.
            IsLoggingActive = false;
        }

        private void _buttonRemoveCounter_Click(object sender, EventArgs e)
        {
            if (IsLoggingActive)
            {
                MessageBox.Show("Logging is in progress, cannot add or drop counters. Please stop logging to add or drop counters.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            lock (_syncLock)
            {
                // MultiSelect is off, so at most one row is selected.
                if (_dataGridReportView.SelectedRows.Count == 0)
                    return;

                // SelectionMode is FullRowSelect, so the selected row's index is also the
                // counter's stored index.
                int selectedIndex = _dataGridReportView.SelectedRows[0].Index;

                DataGridViewRow row = _dataGridReportView.Rows[selectedIndex];
                // The Tag holds the ItemConfig that AddCounter stored. Its name is the key in
                // _counters.
                ItemConfig itemConfig = (ItemConfig)row.Tag;
                if (itemConfig == null)
                    return;

                // Unregistering first stops further value events for this counter before its row
                // and map entry go away.
                _controller.UnRegisterCounter(itemConfig, this);
                _counters.Remove(itemConfig.Name);
                _itemConfigList.Remove(itemConfig);
                _dataGridReportView.Rows.Remove(row);

                // Removing a row shifts every later row up by one, so the row index stored for
                // each counter is rewritten from the removed position onward. Otherwise later
                // updates would write into the wrong row.
                for (int i = selectedIndex; i < _dataGridReportView.RowCount; i++)
                {
                    itemConfig = (ItemConfig)_dataGridReportView.Rows[i].Tag;
                    _counters[itemConfig.Name] = i;
                }
                _dataGridReportView.Refresh();
            }
        }

        /// <summary>
        /// The two toggle buttons swap visibility so only the opposite action is offered.
        /// </summary>
        private void _btnShowReplicas_Click(object sender, EventArgs e)
        {
            _showReplicas = true;
            _btnShowReplicas.Visible = false;
            _btnHideReplicas.Visible = true;
            AdjustReplicas();
        }

        /// <summary>
        /// Hiding keeps the columns and their indexes; only visibility changes.
        /// </summary>
        private void _btnHideReplicas_Click(object sender, EventArgs e)
        {
            _showReplicas = false;
            _btnHideReplicas.Visible = false;
            _btnShowReplicas.Visible = true;
            AdjustReplicas();
        }

        private void _btnScheduleLogging_Click(object sender, EventArgs e)
        {
            if (IsLoggingActive)
            {
                MessageBox.Show("Logging is in progress, cannot change log settings. Please stop logging to change log schedule settings.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The schedule dialog is created once and reused, keeping the settings entered last
            // time.
            if (scheduleLogging == null)
            {
                scheduleLogging = new ScheduleLogging(this);
            }
            // Show is used rather than ShowDialog, so the dialog is modeless. BringToFront raises
            // it if it is already open.
            scheduleLogging.Show();
            scheduleLogging.BringToFront();
        }

        /// <summary>
        /// This is a callback from the log manager when a scheduled or manual run starts; it
        /// updates the state and the toolbar.
        /// </summary>
        public void OnLogStarted(object sender)
        {
            IsLoggingActive = true;
            _btnStartLogging.Visible = false;
            _btnStopLogging.Visible = true;
        }

        /// <summary>
        /// Restores the idle toolbar and unlocks adding and removing counters and changing the
        /// schedule.
        /// </summary>
        public void OnLogEnded(object sender)
        {
            IsLoggingActive = false;
            _btnStopLogging.Visible = false;
            _btnStartLogging.Visible = true;
        }

        /// <summary>
        /// Disposes designer components only on explicit disposal, then defers to the base class.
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
        /// Builds the toolbar and grid. The stop and hide-replica buttons start hidden, so the
        /// toolbar first offers start and show. The grid is read-only, allows single-row full-row
        /// selection only, and has no user-added rows or row headers, which the remove-counter code
        /// relies on.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ReportViewWidgetFormBase));
            DataGridViewCellStyle headerCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle defaultCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowHeaderCellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowsCellStyle = new DataGridViewCellStyle();
            this._pnlTop = new Panel();
            this._toolStripReportView = new ToolStrip();
            this._lblReportViewTitle = new ToolStripLabel();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this._btnStartLogging = new ToolStripButton();
            this._btnStopLogging = new ToolStripButton();
            this._btnScheduleLogging = new ToolStripButton();
            this._btnRemoveCounter = new ToolStripButton();
            this._btnShowReplicas = new ToolStripButton();
            this._btnHideReplicas = new ToolStripButton();
            this._pnlFill = new Panel();
            this._pnlContainer = new Panel();
            this._dataGridReportView = new DataGridView();
            this._pnlDummyLeft = new Panel();
            this._pnlDummyTop = new Panel();
            this._pnlTop.SuspendLayout();
            this._toolStripReportView.SuspendLayout();
            this._pnlFill.SuspendLayout();
            this._pnlContainer.SuspendLayout();
            ((ISupportInitialize)(this._dataGridReportView)).BeginInit();
            this.SuspendLayout();
            // 
            // _pnlTop
            // 
            this._pnlTop.Controls.Add(this._toolStripReportView);
            this._pnlTop.Dock = DockStyle.Top;
            this._pnlTop.Location = new Point(0, 0);
            this._pnlTop.Name = "_pnlTop";
            this._pnlTop.Size = new Size(511, 24);
            this._pnlTop.TabIndex = 8;
            // 
            // _toolStripReportView
            // 
            this._toolStripReportView.Items.AddRange(new ToolStripItem[] {
                this._lblReportViewTitle,
                this.toolStripSeparator1,
                this._btnStartLogging,
                this._btnStopLogging,
                this._btnScheduleLogging,
                this._btnRemoveCounter,
                this._btnShowReplicas,
                this._btnHideReplicas});
            this._toolStripReportView.Location = new Point(0, 0);
            this._toolStripReportView.Name = "_toolStripReportView";
            this._toolStripReportView.Size = new Size(511, 25);
            this._toolStripReportView.TabIndex = 1;
            this._toolStripReportView.Text = "Report ToolStrip";
            // 
            // _lblReportViewTitle
            // 
            this._lblReportViewTitle.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this._lblReportViewTitle.Margin = new Padding(0, 1, 10, 2);
            this._lblReportViewTitle.Name = "_lblReportViewTitle";
            this._lblReportViewTitle.Size = new Size(107, 22);
            this._lblReportViewTitle.Text = "ReportViewTitle";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Margin = new Padding(0, 0, 10, 0);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 25);
            // 
            // _btnStartLogging
            // 
            this._btnStartLogging.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnStartLogging.Image = ((Image)(resources.GetObject("_btnStartLogging.Image")));
            this._btnStartLogging.ImageTransparentColor = Color.Magenta;
            this._btnStartLogging.Name = "_btnStartLogging";
            this._btnStartLogging.Size = new Size(23, 22);
            this._btnStartLogging.Text = "toolStripButton1";
            this._btnStartLogging.ToolTipText = "Start Logging";
            this._btnStartLogging.Click += new EventHandler(this._btnStartLogging_Click);
            // 
            // _btnStopLogging
            // 
            this._btnStopLogging.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnStopLogging.Image = ((Image)(resources.GetObject("_btnStopLogging.Image")));
            this._btnStopLogging.ImageTransparentColor = Color.Magenta;
            this._btnStopLogging.Name = "_btnStopLogging";
            this._btnStopLogging.Size = new Size(23, 22);
            this._btnStopLogging.Text = "toolStripButton2";
            this._btnStopLogging.ToolTipText = "Stop Logging";
            this._btnStopLogging.Visible = false;
            this._btnStopLogging.Click += new EventHandler(this._btnStopLogging_Click);
            // 
            // _btnScheduleLogging
            // 
            this._btnScheduleLogging.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnScheduleLogging.Image = ((Image)(resources.GetObject("_btnScheduleLogging.Image")));
            this._btnScheduleLogging.ImageTransparentColor = Color.Magenta;
            this._btnScheduleLogging.Name = "_btnScheduleLogging";
            this._btnScheduleLogging.Size = new Size(23, 22);
            this._btnScheduleLogging.Text = "toolStripButton3";
            this._btnScheduleLogging.ToolTipText = "Schedule Logging";
            this._btnScheduleLogging.Click += new EventHandler(this._btnScheduleLogging_Click);
            // 
            // _btnRemoveCounter
            // 
            this._btnRemoveCounter.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnRemoveCounter.Image = ((Image)(resources.GetObject("_btnRemoveCounter.Image")));
            this._btnRemoveCounter.ImageTransparentColor = Color.Magenta;
            this._btnRemoveCounter.Name = "_btnRemoveCounter";
            this._btnRemoveCounter.Size = new Size(23, 22);
            this._btnRemoveCounter.Text = "toolStripButton4";
            this._btnRemoveCounter.ToolTipText = "Remove Counter";
            this._btnRemoveCounter.Click += new EventHandler(this._buttonRemoveCounter_Click);
            // 
            // _btnShowReplicas
            // 
            this._btnShowReplicas.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnShowReplicas.Image = ((Image)(resources.GetObject("_btnShowReplicas.Image")));
            this._btnShowReplicas.ImageTransparentColor = Color.Magenta;
            this._btnShowReplicas.Name = "_btnShowReplicas";
            this._btnShowReplicas.Size = new Size(23, 22);
            this._btnShowReplicas.Text = "Show Replicas";
            this._btnShowReplicas.Click += new EventHandler(this._btnShowReplicas_Click);
            // 
            // _btnHideReplicas
            // 
            this._btnHideReplicas.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this._btnHideReplicas.Image = ((Image)(resources.GetObject("_btnHideReplicas.Image")));
            this._btnHideReplicas.ImageTransparentColor = Color.Magenta;
            this._btnHideReplicas.Name = "_btnHideReplicas";
            this._btnHideReplicas.Size = new Size(23, 22);
            this._btnHideReplicas.Text = "Hide Replicas";
            this._btnHideReplicas.ToolTipText = "Hide Replicas";
            this._btnHideReplicas.Visible = false;
            this._btnHideReplicas.Click += new EventHandler(this._btnHideReplicas_Click);
            // 
            // _pnlFill
            // 
            this._pnlFill.Controls.Add(this._pnlContainer);
            this._pnlFill.Dock = DockStyle.Fill;
            this._pnlFill.Location = new Point(0, 0);
            this._pnlFill.Name = "_pnlFill";
            this._pnlFill.Size = new Size(511, 318);
            this._pnlFill.TabIndex = 7;
            // 
            // _pnlContainer
            // 
            this._pnlContainer.BorderStyle = BorderStyle.FixedSingle;
            this._pnlContainer.Controls.Add(this._dataGridReportView);
            this._pnlContainer.Controls.Add(this._pnlDummyLeft);
            this._pnlContainer.Controls.Add(this._pnlDummyTop);
            this._pnlContainer.Dock = DockStyle.Fill;
            this._pnlContainer.Location = new Point(0, 0);
            this._pnlContainer.Name = "_pnlContainer";
            this._pnlContainer.Size = new Size(511, 318);
            this._pnlContainer.TabIndex = 3;
            // 
            // _dataGridReportView
            // 
            this._dataGridReportView.AllowUserToAddRows = false;
            this._dataGridReportView.AllowUserToDeleteRows = false;
            this._dataGridReportView.AllowUserToResizeRows = false;
            this._dataGridReportView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.ColumnHeader;
            this._dataGridReportView.BackgroundColor = Color.White;
            this._dataGridReportView.BorderStyle = BorderStyle.None;
            this._dataGridReportView.CellBorderStyle = DataGridViewCellBorderStyle.None;
            this._dataGridReportView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            headerCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            headerCellStyle.BackColor = Color.White;
            headerCellStyle.Font = new Font("Tahoma", 8F, FontStyle.Bold, GraphicsUnit.Point, 0);
            headerCellStyle.ForeColor = Color.FromArgb(0, 0, 0);
            headerCellStyle.Padding = new Padding(5, 0, 0, 0);
            headerCellStyle.WrapMode = DataGridViewTriState.False;
            this._dataGridReportView.ColumnHeadersDefaultCellStyle = headerCellStyle;
            this._dataGridReportView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            defaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            defaultCellStyle.BackColor = Color.White;
            defaultCellStyle.Font = new Font("Tahoma", 8F, FontStyle.Regular, GraphicsUnit.Point, 0);
            defaultCellStyle.ForeColor = Color.FromArgb(0, 0, 0);
            defaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            defaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            defaultCellStyle.WrapMode = DataGridViewTriState.False;
            this._dataGridReportView.DefaultCellStyle = defaultCellStyle;
            this._dataGridReportView.Dock = DockStyle.Fill;
            this._dataGridReportView.EnableHeadersVisualStyles = false;
            this._dataGridReportView.GridColor = Color.White;
            this._dataGridReportView.Location = new Point(20, 39);
            this._dataGridReportView.MultiSelect = false;
            this._dataGridReportView.Name = "_dataGridReportView";
            this._dataGridReportView.ReadOnly = true;
            rowHeaderCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeaderCellStyle.BackColor = Color.White;
            rowHeaderCellStyle.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            rowHeaderCellStyle.ForeColor = Color.FromArgb(0, 0, 0);
            rowHeaderCellStyle.WrapMode = DataGridViewTriState.False;
            this._dataGridReportView.RowHeadersDefaultCellStyle = rowHeaderCellStyle;
            this._dataGridReportView.RowHeadersVisible = false;
            this._dataGridReportView.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            rowsCellStyle.Padding = new Padding(0, 0, 20, 0);
            this._dataGridReportView.RowsDefaultCellStyle = rowsCellStyle;
            this._dataGridReportView.RowTemplate.DefaultCellStyle.Padding = new Padding(25, 0, 20, 0);
            this._dataGridReportView.RowTemplate.Height = 16;
            this._dataGridReportView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._dataGridReportView.Size = new Size(489, 277);
            this._dataGridReportView.TabIndex = 2;
            // 
            // _pnlDummyLeft
            // 
            this._pnlDummyLeft.BackColor = Color.White;
            this._pnlDummyLeft.Dock = DockStyle.Left;
            this._pnlDummyLeft.Location = new Point(0, 39);
            this._pnlDummyLeft.Name = "_pnlDummyLeft";
            this._pnlDummyLeft.Size = new Size(20, 277);
            this._pnlDummyLeft.TabIndex = 3;
            // 
            // _pnlDummyTop
            // 
            this._pnlDummyTop.BackColor = Color.White;
            this._pnlDummyTop.Dock = DockStyle.Top;
            this._pnlDummyTop.Location = new Point(0, 0);
            this._pnlDummyTop.Name = "_pnlDummyTop";
            this._pnlDummyTop.Size = new Size(509, 39);
            this._pnlDummyTop.TabIndex = 1;
            // 
            // ReportViewWidgetFormBase
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(511, 318);
            this.Controls.Add(this._pnlTop);
            this.Controls.Add(this._pnlFill);
            this.Name = "ReportViewWidgetFormBase";
            this.Tag = "\"ReportView\"";
            this.Text = "ReportViewWidgetFormBase";
            this.Load += new EventHandler(this.ReportViewWidgetFormBase_Load);
            this._pnlTop.ResumeLayout(false);
            this._pnlTop.PerformLayout();
            this._toolStripReportView.ResumeLayout(false);
            this._toolStripReportView.PerformLayout();
            this._pnlFill.ResumeLayout(false);
            this._pnlContainer.ResumeLayout(false);
            ((ISupportInitialize)(this._dataGridReportView)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
