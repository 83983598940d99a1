/*
 * Shows the API call log of cache clients in a list view and can also write it to a file. Batches
 * of APIRuntimeLogItem arrive through OnAPILogsViewDetials. Each item becomes an eight-column row:
 * timestamp, server, client node, client id, execution time, method, parameters and exception. The
 * rows are added on the UI thread, trimmed to LogLimit, and passed to Logdata when file writing is
 * on. The Start button hands control to the controller and runs StartDumpingData, which reads
 * registry options and arms a timer that calls the Stop handler after the configured number of
 * minutes. The flags _loggingStarted, _breakLoop, _clearListView and _disposed gate each batch,
 * and _syncLock keeps a batch and the Clear action from overlapping.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCMonitor.Components.Controller.NCache.Server;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Util.APILogging;
using Alachisoft.NCMonitor.Components.View.Dialogs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows.Forms;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// API Logging Console widget for NCache Monitor.
    /// </summary>
    public class APILoggingConsoleWidget : ListViewWidgetFormBase, IAPILogsViewWidget
    {
        /// <summary>
        /// Builds the controls, then loads the reflected API method table and the assembly version;
        /// the version is handed to the controller only when Start is clicked.
        /// </summary>
        public APILoggingConsoleWidget()
        {
            InitializeComponent();
            // Double buffering cuts flicker when whole batches of rows are added and trimmed at
            // once.
            this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
            webAPi = new ReflectedWebAPI();
            if (webAPi != null)
            {
                // GetMethodNameAndParameters reads this table; when it is empty, the Method and
                // Parameters columns of every row stay null.
                _methodDic = webAPi.Initialize();
                _asmVersion = webAPi.AssemblyVersion;
            }
            // Pause only becomes usable after Start has been clicked.
            _btnPause.Enabled = false;
            // Registers the list with empty tooltip text; List_MouseHover shows the text of each
            // cell explicitly through Show.
            _toolTip.SetToolTip(listViewMonitor, "");
        }

        #region fields
        /// <summary>
        /// Static, so every instance of this widget shares one timer. StartDumpingData creates it,
        /// and the Stop handler and the preferences handler stop and dispose it.
        /// </summary>
        private static System.Timers.Timer _loggingTimer;
        /// <summary>
        /// Held by OnAPILogsViewDetials for a whole batch, including its Invoke calls onto the UI
        /// thread, and by ClearList while it empties the list.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Serializes calls into _apilogger from Logdata.
        /// </summary>
        private object _writeLock = new object();
        /// <summary>
        /// The preferences dialog, created lazily and rebuilt when found disposed. Its _cancel
        /// decides whether rows go to the file, _txtFile shows the log folder and _numTime receives
        /// the interval.
        /// </summary>
        private DLgAPi _path;
        /// <summary>
        /// Set by Start and cleared by Stop; any batch that arrives while this is false is dropped
        /// without being processed.
        /// </summary>
        private bool _loggingStarted = false;
        /// <summary>
        /// Stays null until GetLogPath resolves a folder or DumpFilePath is assigned.
        /// </summary>
        private string _filePath = null;
        /// <summary>
        /// Set by Pause and Stop, cleared by Start and Resume. While it is set, a batch is still
        /// built and written to the file but not added to the list.
        /// </summary>
        private bool _breakLoop;
        /// <summary>
        /// GetAutomaticLoggingSettings sets this to true on every call, so StartDumpingData arms
        /// the auto-stop timer each time it runs.
        /// </summary>
        private bool _autoEnabled = true;
        /// <summary>
        /// Raised by the Clear button before ClearList waits for the lock, and reset by ClearList
        /// when it finishes. While it is set, a batch returns early so the lock is freed.
        /// </summary>
        private bool _clearListView = false;
        /// <summary>
        /// Set by Dispose, or when the shared DisposeOnWindows.Dispose flag is seen; after that,
        /// batches no longer touch the list.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Auto-stop interval in minutes, read from the registry with 30 as the fallback.
        /// </summary>
        private int _interval = 30;
        /// <summary>
        /// lastX and lastY hold the pointer position where a tooltip was last shown; a new tooltip
        /// appears only when both coordinates have changed.
        /// </summary>
        int lastX;
        int lastY;
        ReflectedWebAPI webAPi;
        /// <summary>
        /// Keyed first by class name and then by method name; each method maps to its overloads,
        /// and each OverloadInfo carries an overload number and a parameter list.
        /// </summary>
        IDictionary<string, IDictionary<string, List<OverloadInfo>>> _methodDic;
        /// <summary>
        /// Taken from the inherited Controller property whenever that is an
        /// APILoggingNCacheController.
        /// </summary>
        private APILoggingNCacheController _controller;
        private bool _logData = false;
        /// <summary>
        /// File logger created by StartDumpingData when the preferences dialog was not cancelled,
        /// and flushed by Stop.
        /// </summary>
        private NCacheLogger _apilogger;
        /// <summary>
        /// Most rows the list keeps. StartDumpingData reloads it from the registry value
        /// "LogNumber" and falls back to 10000.
        /// </summary>
        private int LogLimit = 10000;
        /// <summary>
        /// Copied into the controller's AssemblyVersion before StartLogging is called.
        /// </summary>
        private string _asmVersion;
        #endregion

        #region Properties

        /// <summary>
        /// Folder handed to InitializeAPILogging. While it is null, Logdata writes nothing and
        /// StartDumpingData calls GetLogPath to fill it.
        /// </summary>
        public string DumpFilePath
        {
            get
            {
                return _filePath;
            }
            set
            {
                _filePath = value;
            }
        }

        /// <summary>
        /// Gets or sets the _logData.
        /// LogData is used to determine that whether user wants to log data or not
        /// </summary>
        public bool WriteLogdata
        {
            get
            { return _logData; }
            set
            {
                _logData = value;
            }
        }
        #endregion

        #region events handling
        /// <summary>
        /// A right-click selects the row under the pointer and opens the copy menu there. A left
        /// click with exactly one row selected writes that row's eight cells into the detail box as
        /// labeled lines.
        /// </summary>
        private void listViewMonitor_MouseClick(object sender, MouseEventArgs e)
        {
            ListView list = sender as ListView;

            if (e.Button == MouseButtons.Right)
            {
                // GetItemAt returns null over empty space, so the menu does not open there.
                ListViewItem listItem = list.GetItemAt(e.X, e.Y);
                if (listItem != null)
                {
                    listItem.Selected = true;
                    // The clicked row is stored on the menu's Tag, where the copy handlers can
                    // reach it through Owner.Tag.
                    _copyMenu.Tag = listItem;
                    _copyMenu.Show(list, e.Location);
                }
            }
            else
            {
                // With zero or several rows selected, the detail box keeps its previous text.
                if (listViewMonitor.SelectedItems.Count == 1)
                {
                    try
                    {
                        ListViewItem itemSelected = listViewMonitor.SelectedItems[0];

                        if (itemSelected != null)
                        {
                            StringBuilder builder = new StringBuilder();
                            // The sub-item indexes 0 to 7 follow the column order set in
                            // InitializeComponent and in ClearList.
                            builder.Append("TimeStamp : " + itemSelected.SubItems[0].Text.ToString() + "\n");
                            builder.Append("Server : " + itemSelected.SubItems[1].Text.ToString() + " \n");
                            builder.Append("ClientIP : " + itemSelected.SubItems[2].Text.ToString() + " \n");
                            builder.Append("ProcessID : " + itemSelected.SubItems[3].Text.ToString() + " \n");
                            builder.Append("Execution Time : " + itemSelected.SubItems[4].Text.ToString() + " \n");
                            builder.Append("Method : " + itemSelected.SubItems[5].Text.ToString() + " \n");
                            builder.Append("Parameters : " + itemSelected.SubItems[6].Text.ToString() + " \n");
                            // An empty Exception cell is shown as the word null.
                            builder.Append("Exception : " + (string.IsNullOrEmpty(itemSelected.SubItems[7].Text.ToString()) ? "null" : itemSelected.SubItems[7].Text.ToString()));
                            builder.Append("\n");


                            // Replaces the whole detail text rather than appending to it.
                            _containerStyle.Text = builder.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a row with fewer than eight cells, is logged and
                        // the click is otherwise ignored.
                        ErrorLogger.WriteToLog(ex);
                    }
                }
            }
        }
        /// <summary>
        /// MouseHover event to display complete text of ListView Item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void List_MouseHover(object sender, MouseEventArgs e)
        {
            // This handler is wired to MouseMove, so it runs on each pointer move and shows the
            // cell under the pointer for 5000 ms.
            try
            {
                ListView list = sender as ListView;
                ListViewItem listItem = list.GetItemAt(e.X, e.Y);

                // Both coordinates must change. A move from (10,20) to (15,20) keeps the old
                // tooltip, while a move to (15,21) shows it again.
                if (listItem != null && e.X != lastX && e.Y != lastY)
                {
                    _toolTip.Tag = "";
                    _toolTip.ToolTipTitle = "";
                    // GetSubItemAt returns null when no cell is under the point, so reading Text
                    // throws; the catch below logs that case.
                    _toolTip.Show(listItem.GetSubItemAt(e.X, e.Y).Text.ToString(), list, e.Location.X, e.Location.Y, 5000);
                    lastX = e.X;
                    lastY = e.Y;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }
        #endregion 

        #region Private Methods

        /// <summary>
        /// Loads the auto-stop interval in minutes from the registry value "Interval". A missing
        /// value (returned as the default 0), a read failure or a conversion failure all store "30"
        /// and use 30. An existing preferences dialog is then given the value.
        /// </summary>
        private void GetAutomaticLoggingSettings()
        {
            try
            {
                _autoEnabled = true;

                try
                {
                    // Convert.ToInt16 throws for values outside -32768..32767, which lands in the
                    // catch and gives 30.
                    _interval = Convert.ToInt16(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "Interval", (Int16)0));

                    if (_interval == 0)
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Interval", "30");
                        _interval = 30;
                    }
                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Interval", "30");
                    _interval = 30;
                }

                if (_path == null)
                {
                    // A dialog built here is not given the interval by this method; only an
                    // existing dialog gets its _numTime set below.
                    _path = new DLgAPi(this);
                }
                else
                {
                    _path._numTime.Value = _interval;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }


        /// <summary>
        /// gets or sets the Path for monitoringLogs folder 
        /// </summary>
        public void GetLogPath()
        {
            // Does nothing once _filePath is set. Otherwise it reads "LogPath" from the registry,
            // falls back to the default folder under the install directory and then to a temp
            // folder, shows the result in the dialog and writes it back to the registry.
            if (_filePath == null)
            {
                // For an install directory D this gives D\log-files\NCacheMonitor\API Logs.
                string defaultPath = System.IO.Path.Combine(AppUtil.InstallDir.ToString(), "log-files", "NCacheMonitor", "API Logs");
                try
                {
                    try
                    {
                        // The default 0 is boxed as int, so a missing value makes the string cast
                        // throw; the catch below then stores and uses the default folder.
                        _filePath = (string)RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogPath", 0);

                        if (string.IsNullOrEmpty(_filePath))
                        {
                            RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogPath", defaultPath);
                            _filePath = defaultPath;
                        }
                    }
                    catch
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogPath", defaultPath);
                        _filePath = defaultPath;
                    }

                    // Catches a blank result, for example a value of only spaces, and switches to
                    // the NCMonitor folder under the temp path.
                    if (String.IsNullOrEmpty(_filePath) || HelperMethods.IsNullOrWhiteSpace(_filePath))
                    {
                        _filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NCMonitor");
                    }
                }
                catch
                {
                    // Used when building the default path or writing the registry key throws.
                    _filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "NCMonitor");
                }
                try
                {
                    if (_path == null)
                    {
                        _path = new DLgAPi(this);
                    }
                    if (_path._txtFile != null)
                    {
                        // Keeps the dialog's path box in step with the resolved folder.
                        _path._txtFile.Text = _filePath;
                    }
                    try
                    {
                        // Saves the chosen folder, including a temp fallback, so the next read
                        // finds a non-empty value.
                        RegHelper.SetRegValueInCurrentUser(RegHelper.MONITOR_OPTIONS, "LogPath", _filePath, 0);
                    }
                    catch
                    {
                        // If saving fails, the default folder replaces whatever was chosen.
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogPath", defaultPath);
                        _filePath = defaultPath;
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogger.WriteToLog(ex);
                }
            }
        }

        /// <summary>
        /// Logging OnAPILogsDetails event in listView
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnAPILogsViewDetials(object sender, List<APIRuntimeLogItem> e)
        {
            // Entry point for a batch of log items from the controller. After the early exits it
            // builds every row under _syncLock, hands rows to Logdata when file writing is on, and
            // then adds them to the list unless paused or disposed.
            try
            {
                // DisposeOnWindows.Dispose is a shared flag. Once it is seen, _disposed stays true
                // for this widget, because nothing here clears it.
                if (DisposeOnWindows.Dispose)
                {
                    _disposed = true;
                }
                if (!_loggingStarted)
                {
                    return;
                }
                if (_disposed)
                {
                    return;
                }
                // Clear is in progress; dropping the batch lets ClearList take the lock without
                // waiting for it.
                if (_clearListView)
                {
                    return;
                }
                // The lock covers the UI Invoke calls too. ClearList pumps messages while it tries
                // for the lock, so those calls can finish.
                lock (_syncLock)
                {
                    // One slot for each log item; count tracks how many slots are filled.
                    ListViewItem[] items = new ListViewItem[e.Count];
                    int count=0;
                    this.DoubleBuffered = true;

                    if (e != null && e.Count > 0)
                    {

                        string paramsString;
                        string newMethodName;

                        foreach (var item in e)
                        {
                            if (_disposed)
                            {
                                break;
                            }
                            // Returning here also leaves the lock, which is what lets a waiting
                            // ClearList proceed in the middle of a batch.
                            if (_clearListView)
                            {
                                return;
                            }
                            ListViewItem newItem = new ListViewItem();
                            // The row text becomes sub-item 0, so the cells added below land at
                            // indexes 1 to 7 in column order.
                            newItem.Text = item.GeneratedTime.ToString();

                            newItem.SubItems.Add(item.InstanceID);
                            newItem.SubItems.Add(item.ClientNode);
                            newItem.SubItems.Add(item.ClientID);
                            // Execution time in milliseconds as text; a 1.5 ms call shows as 1.5.
                            newItem.SubItems.Add(item.ExecutionTime.TotalMilliseconds.ToString());

                            // Builds the Method and Parameters cells; both stay null when the
                            // method table is empty.
                            GetMethodNameAndParameters(item.Class, item.MethodOverload, item.MethodName, out paramsString, out newMethodName, item.RuntimeParameters);

                            newItem.SubItems.Add(newMethodName);
                            newItem.SubItems.Add(paramsString);
                            newItem.SubItems.Add(item.ExceptionMessage);
                            try
                            {
                                items[count++] = newItem;
                            }
                            catch
                            {; }
                            // File writing happens while the row is built, before the pause check
                            // below, so rows reach the file even while the view is paused.
                            if (WriteLogdata)
                            {
                                Logdata(newItem);
                            }
                        }
                    }
                    // Paused or disposed: the rows built above are not shown.
                    if (!_breakLoop && !_disposed)
                    {
                        try
                        {
                            // Off the UI thread, rows are added in one Invoke and the oldest rows
                            // are then removed one at a time until the count is back at LogLimit.
                            if (listViewMonitor.InvokeRequired)
                            {
                                listViewMonitor.Invoke((MethodInvoker)delegate
                                {
                                    listViewMonitor.BeginUpdate();
                                    listViewMonitor.Items.AddRange(items);
                                    listViewMonitor.EndUpdate();
                                });
                                // SuspendLayout and BeginUpdate wrap the removals so the list
                                // repaints once, at the matching EndUpdate.
                                listViewMonitor.Invoke((MethodInvoker)delegate
                                {
                                    listViewMonitor.SuspendLayout();
                                    listViewMonitor.BeginUpdate();
                                });
                                // At most one removal per new row. With LogLimit 10000, 9998 rows
                                // and 5 new rows, the list reaches 10003; three passes remove
                                // index 0 and the last two find 10000, which is not over the
                                // limit.
                                for (int i = 0; i < items.Count(); i++)
                                {
                                    // Pause or Clear stops the trimming early; EndUpdate and
                                    // ResumeLayout still run after the loop.
                                    if (_breakLoop || _clearListView) { break; }
                                    if (listViewMonitor.Items.Count > LogLimit)
                                    {
                                        listViewMonitor.Invoke((MethodInvoker)delegate
                                        {
                                            listViewMonitor.Items.RemoveAt(0);
                                        });
                                    }
                                }

                                listViewMonitor.Invoke((MethodInvoker)delegate
                                {
                                    listViewMonitor.EndUpdate();
                                    listViewMonitor.ResumeLayout();
                                });
                            }
                            else
                            {
                                // On the UI thread, rows are added directly; the LogLimit trim
                                // runs only on the invoked path above.
                                listViewMonitor.Items.AddRange(items);
                            }
                        }
                        catch
                        {
                            // A failed UI update, for example on a control already disposed, ends
                            // the batch silently.
                            return;
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the UI update, such as a failure while formatting a row, are
                // logged and the rest of the batch is lost.
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Adds a prebuilt array of rows, using the same add-then-trim steps as the invoked path of
        /// OnAPILogsViewDetials: one AddRange, then up to one removal of the oldest row for each
        /// array entry while the list is over LogLimit.
        /// </summary>
        void AddItems(ListViewItem[] items)
        {
            try
            {
                if (listViewMonitor.InvokeRequired)
                {
                    listViewMonitor.Invoke((MethodInvoker)delegate
                    {
                        listViewMonitor.BeginUpdate();
                        listViewMonitor.Items.AddRange(items);
                        listViewMonitor.EndUpdate();
                    });

                    listViewMonitor.SuspendLayout();
                    listViewMonitor.BeginUpdate();
                    for (int i = 0; i < items.Count(); i++)
                    {
                        // Pause stops the trimming; the update and layout are still resumed after
                        // the loop.
                        if (_breakLoop)
                        { break; }
                        if (listViewMonitor.Items.Count > LogLimit)
                        {
                            listViewMonitor.Invoke((MethodInvoker)delegate { listViewMonitor.Items.RemoveAt(0); });
                        }
                    }
                    listViewMonitor.EndUpdate();
                    listViewMonitor.ResumeLayout();
                }
                else
                {
                    listViewMonitor.Items.AddRange(items);
                }
            }
            catch { return; }
        }
        /// <summary>
        /// remove item from list
        /// </summary>
        /// <param name="count">deleted number of records</param>
        protected void RemoveFromList(int count)
        {
            // Removes rows by index in a loop, marshalling each list call onto the UI thread when
            // needed. BeginUpdate and EndUpdate defer repainting until the loop ends.
            try
            {
                if (listViewMonitor.InvokeRequired)
                {
                    listViewMonitor.Invoke((MethodInvoker)delegate
                    {
                        listViewMonitor.BeginUpdate();
                    });
                }
                else
                {
                    listViewMonitor.BeginUpdate();
                }

                for (int i = 0; i < count; i++)
                {
                    // Stops once the index reaches the current row count, so a count larger than
                    // the list does not throw.
                    if (i >= listViewMonitor.Items.Count)
                    {
                        break;
                    }

                    if (listViewMonitor.InvokeRequired)
                    {
                        listViewMonitor.Invoke((MethodInvoker)delegate
                        {
                            listViewMonitor.Items.RemoveAt(i);
                        });
                    }
                    else
                    {
                        listViewMonitor.Items.RemoveAt(i);
                    }
                }

                if (listViewMonitor.InvokeRequired)
                {
                    listViewMonitor.Invoke((MethodInvoker)delegate
                    {
                        listViewMonitor.EndUpdate();
                    });
                }
                else
                {
                    listViewMonitor.EndUpdate();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// add provided item to list view on first index
        /// </summary>
        /// <param name="item">Item name</param>
        protected void SetItemHandler(ListViewItem item)
        {
            // Inserts a row at the top and, if that pushes the list over LogLimit, drops the
            // bottom row. With LogLimit 10000 and 10000 rows, the insert makes 10001 and the
            // removal brings it back to 10000.
            try
            {
                listViewMonitor.SuspendLayout();
                listViewMonitor.Items.Insert(0, item);

                if (listViewMonitor.Items.Count > LogLimit)
                {
                    listViewMonitor.Items.RemoveAt(listViewMonitor.Items.Count - 1);
                }
                listViewMonitor.ResumeLayout();
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }
        #endregion Private Methods

        #region controls clicks
        /// <summary>
        /// Clears any pause, marks logging as started, gets the controller, passes it the assembly
        /// version and starts it, then sets up file output and the timer and swaps the toolbar
        /// buttons.
        /// </summary>
        private void _btnStartLogging_Click(object sender, EventArgs e)
        {
            try
            {
                _breakLoop = false;
                _loggingStarted = true;
                // If Controller is some other type, the controller stored earlier is reused.
                if (Controller is APILoggingNCacheController)
                {
                    _controller = (APILoggingNCacheController)Controller;
                }

                _controller.AssemblyVersion = _asmVersion;
                _controller.StartLogging();
                // StartDumpingData does nothing unless _loggingStarted is true, so the flag must
                // be set first.
                StartDumpingData();
                _btnPause.Enabled = true;
                _btnResume.Enabled = true;
                // Start and Stop share one place on the toolbar by swapping visibility.
                _btnStartLogging.Visible = false;
                _btnStopLogging.Visible = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Drops incoming batches, stops and disposes the shared timer, stops the controller,
        /// resets the toolbar, turns off file writing and flushes the file logger.
        /// </summary>
        private void _btnStopLogging_Click(object sender, EventArgs e)
        {
            try
            {
                // Cleared first so that batches arriving during the rest of this handler are
                // dropped at the entry check.
                _loggingStarted = false;
                _breakLoop = true;
                if (_loggingTimer != null)
                {
                    _loggingTimer.Stop();
                    _loggingTimer.Dispose();
                }
                if (Controller is APILoggingNCacheController)
                {
                    _controller = (APILoggingNCacheController)Controller;
                }
                _controller.StopLogging();
                _btnStartLogging.Visible = true;
                _btnStopLogging.Visible = false;
                // If Stop is pressed while paused, Pause is shown again so the next Start looks
                // the same as a fresh one.
                if (_btnResume.Visible)
                {
                    _btnResume.Visible = false;
                    _btnPause.Visible = true;
                }
                _btnPause.Enabled = false;
                _btnResume.Enabled = false;
                // Only StartDumpingData turns file writing back on.
                WriteLogdata = false;
                if(_apilogger != null)
                {
                    // Flushes whatever the file logger still buffers for this session.
                    _apilogger.FlushAPILogs();
                }
                // This method also runs from OnTimedEvent, which marshals it onto the UI thread.
                _prefrence.Visible = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Shows the preferences dialog modally. A dialog that was closed and disposed throws
        /// ObjectDisposedException, so it is rebuilt and shown again.
        /// </summary>
        private void _btnOptions_Click(object sender, EventArgs e)
        {
            if (_path == null)
            {
                _path = new DLgAPi(this);
            }
            try
            {
                _path.ShowDialog();
            }
            catch (ObjectDisposedException)
            {
                _path = new DLgAPi(this);
                _path.ShowDialog();
            }

            // Runs only after the modal dialog has closed.
            _path.BringToFront();
        }

        /// <summary>
        /// Writing the log Data
        /// </summary>
        /// <param name="list"></param>
        public void Logdata(ListViewItem list)
        {
            // Called from the batch handler for each row while WriteLogdata is true. The row must
            // have eight cells in column order; fewer cells make the index access throw into the
            // batch handler's catch.
            if (DumpFilePath != null)
            {
                if (list.SubItems.Count > 0)
                {
                    lock (_writeLock)
                    {
                        _apilogger.APIlInfo(list.SubItems[0].Text.ToString(), list.SubItems[1].Text.ToString(), list.SubItems[2].Text.ToString(), list.SubItems[3].Text.ToString(), list.SubItems[4].Text.ToString(), list.SubItems[5].Text.ToString(), list.SubItems[6].Text.ToString(), list.SubItems[7].Text.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Pause only hides new rows; the controller keeps logging and rows are still written to
        /// the file.
        /// </summary>
        private void _btnPause_Click(object sender, EventArgs e)
        {
            _breakLoop = true;
            _btnResume.Visible = true;
            _btnPause.Visible = false;
        }

        /// <summary>
        /// Only batches that arrive after Resume are shown; rows built while paused are not brought
        /// back.
        /// </summary>
        private void _btnResume_Click(object sender, EventArgs e)
        {
            _breakLoop = false;
            _btnPause.Visible = true;
            _btnResume.Visible = false;
        }

        #endregion

        #region Util functions for All API call method calls with overloads
        /// <summary>
        /// Fills the Parameters and Method cells for one log item; both stay null when the method
        /// table is empty.
        /// </summary>
        private void GetMethodNameAndParameters(string className, int overload, string methodName, out string parameters, out string methodMessage, Hashtable logItemsParameters)
        {
            parameters = null;
            methodMessage = null;

            if (_methodDic.Count > 0)
            {
                parameters = GetParametersValue(logItemsParameters);
                methodMessage = GetMethodsDefination(className, methodName, overload);
            }
        }

        /// <summary>
        /// Finds the parameter list of one overload. An empty class name falls back to a fixed
        /// class name. It returns null when the class is missing (the KeyNotFoundException is
        /// caught), the method is unknown or no overload has that number.
        /// </summary>
        private List<Parameters> GetMethodsParameters(string className, string method, int overload)
        {
            try
            {
                if (string.IsNullOrEmpty(className))
                    className = "Alachisoft.NCache.Web.Caching.Cache";
                List<OverloadInfo> overloadInfoList = new List<OverloadInfo>();
                List<Parameters> reqParameters = null;
                if (_methodDic != null && _methodDic.Count > 0)
                {
                    // The method name is trimmed before the lookup, so " get " matches "get".
                    _methodDic[className].TryGetValue(method.Trim(), out overloadInfoList);
                    if (overloadInfoList != null && overloadInfoList.Count > 0)
                    {
                        foreach (OverloadInfo info in overloadInfoList)
                        {
                            if (info.OverLoad == overload)
                            {
                                reqParameters = info.MethodParameters;
                                break;
                            }
                        }
                    }
                }
                return reqParameters;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the Method cell from the method name alone: the first character is upper-cased
        /// and "Operation" is appended, so "insert" becomes "InsertOperation". An empty name makes
        /// First throw, which reaches the batch handler's catch.
        /// </summary>
        private string GetMethodsDefination(string className, string method, int overload)
        {
            StringBuilder methodBuilder = new StringBuilder();
            methodBuilder.Append(method.First().ToString().ToUpper() + String.Join("", method.Skip(1)) + "Operation");
            return methodBuilder.ToString();
        }

        /// <summary>
        /// Turns the parameter table of one call into display text. Each key is lowercased and
        /// looked up again; known keys get their own formatting and other keys print as key =
        /// value. Entries are separated by " , " in Hashtable enumeration order. Any exception
        /// makes the whole result null.
        /// </summary>
        private string GetParametersValue(Hashtable logItemParameters)
        {
            string key = null;
            StringBuilder builder = new StringBuilder();
            IDictionaryEnumerator enumerator = null;

            // A null table leaves the enumerator null, so the first MoveNext throws and the catch
            // returns null.
            if (logItemParameters != null)
            {
                enumerator = logItemParameters.GetEnumerator();

                if (enumerator == null)
                {
                    return null;
                }
            }

            try
            {
                while (enumerator.MoveNext())
                {
                    if (enumerator.Key != null)
                    {
                        // A key that is not a string makes this cast throw, which makes the whole
                        // result null.
                        key = ((string)enumerator.Key).ToLower();

                        // The lookup uses the lowercased key. An entry stored as "Group" is looked
                        // up as "group", which is missing, so only the " , " separator is written
                        // for it.
                        if (logItemParameters.Contains(key))
                        {
                            // Tags, Tag and QueryInfo hold an inner Hashtable. Under "tags-list"
                            // the ArrayList items are listed and the inner loop stops; any other
                            // inner value is appended followed by a comma.
                            if (key.Equals("Tags", StringComparison.InvariantCultureIgnoreCase) || key.Equals("Tag", StringComparison.InvariantCultureIgnoreCase) || key.Equals("QueryInfo", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Hashtable tempTable = logItemParameters[key] as Hashtable;
                                builder.Append(key + " = ");
                                IDictionaryEnumerator cacheItemEnumerator = tempTable.GetEnumerator();
                                while (cacheItemEnumerator.MoveNext())
                                {
                                    if ((string)cacheItemEnumerator.Key == "tags-list")
                                    {
                                        if (cacheItemEnumerator.Value is System.Collections.ArrayList)
                                        {
                                            foreach (string tag in (System.Collections.ArrayList)cacheItemEnumerator.Value)
                                            {
                                                builder.Append(tag + ",");
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        builder.Append(cacheItemEnumerator.Value + ",");
                                        
                                    }
                                }

                            }
                            else if (key.Equals("namedTags", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Lists the key : value pairs of the inner "named-tags-list"
                                // Hashtable; other inner keys are ignored.
                                Hashtable tempProj = logItemParameters["NamedTags".ToLower()] as Hashtable;
                                builder.Append("NamedTags = ");
                                IDictionaryEnumerator cacheItemEnumerator = tempProj.GetEnumerator();
                                while (cacheItemEnumerator.MoveNext())
                                {
                                    if ((string)cacheItemEnumerator.Key == "named-tags-list")
                                    {
                                        if (cacheItemEnumerator.Value is Hashtable)
                                        {
                                            IDictionaryEnumerator projIterator = (cacheItemEnumerator.Value as Hashtable).GetEnumerator();
                                            while (projIterator.MoveNext())
                                            {
                                                builder.Append(projIterator.Key + " : " + projIterator.Value + ",");
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            else if (key.Equals("Arguments", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Each argument is followed by a comma; a null or non-array value
                                // prints " ,".
                                object[] args = logItemParameters[key] as object[];
                                builder.Append(key + " = ");
                                if (args != null)
                                {
                                    foreach (object arg in args)
                                    {
                                        builder.Append(arg + ",");
                                    }
                                }
                                else
                                {
                                    builder.Append(" ,");
                                }
                            }
                            else if (key.Equals("Values", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A Hashtable prints key : value pairs; any other IDictionary is
                                // enumerated directly.
                                IDictionary table = logItemParameters[key] as IDictionary;
                                builder.Append(key + " = ");
                                if (table is Hashtable)
                                {
                                    IDictionaryEnumerator tableIterator = (table as Hashtable).GetEnumerator();
                                    while (tableIterator.MoveNext())
                                    {
                                        builder.Append(tableIterator.Key + " : " + tableIterator.Value + ",");
                                    }
                                    break;
                                }
                                else
                                {
                                    foreach (object obj in table)
                                    {
                                        builder.Append(obj + ",");
                                    }
                                }
                            }
                            else if (key.Equals("Parameters", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Prints each byte as a decimal number followed by a comma, so {1,
                                // 2} gives "parameters = 1,2,". A null array makes the foreach
                                // throw, and the result becomes null.
                                byte[] parameterBytes = logItemParameters[key] as byte[];
                                builder.Append(key + " = ");
                                foreach (byte pByte in parameterBytes)
                                {
                                    builder.Append(pByte + ",");
                                }
                            }
                            else if (key.Equals("dependency", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Nested ArrayLists are flattened with spaces between items; a
                                // missing or empty list prints "null ".
                                ArrayList dependenciesList = logItemParameters[key] as ArrayList;
                                builder.Append(key + " = ");
                                if (dependenciesList != null && dependenciesList.Count > 0)
                                {
                                    IEnumerator depEnumerator = dependenciesList.GetEnumerator();
                                    while (depEnumerator.MoveNext())
                                    {
                                        if (depEnumerator.Current is ArrayList)
                                        {
                                            foreach (string item in (System.Collections.ArrayList)depEnumerator.Current)
                                            {
                                                builder.Append(item + " ");
                                            }
                                        }
                                        else
                                        {
                                            builder.Append(depEnumerator.Current + " ");
                                        }
                                    }
                                }
                                else
                                {
                                    builder.Append("null ");
                                }
                            }
                            else if (key.Equals("initialvalue", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The value is unboxed as long, so a boxed int or any other type
                                // throws and makes the result null.
                                builder.Append("initialvalue = " + (long)logItemParameters[key]);
                            }
                            else if (key.Equals("writethruoptions", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The provider name is printed only when it is non-empty; a value
                                // of any other type prints WriteMode.None.
                                if (logItemParameters[key] is Tuple<string, WriteMode>)
                                {
                                    Tuple<string, WriteMode> dswriteTuple = (Tuple<string, WriteMode>)logItemParameters[key];
                                    string dsMode = null;
                                    WriteMode bitSet = dswriteTuple.Item2;
                                    if (bitSet == WriteMode.WriteThru)
                                    {
                                        dsMode = "WriteMode." + WriteMode.WriteThru;
                                    }
                                    else if (bitSet == WriteMode.WriteBehind)
                                    {
                                        dsMode = "WriteMode." + WriteMode.WriteBehind;
                                    }
                                    else
                                    {
                                        dsMode = "WriteMode." + WriteMode.None;
                                    }
                                    if (dswriteTuple.Item1 != null && dswriteTuple.Item1 != "")
                                    {
                                        builder.Append("providername = " + dswriteTuple.Item1 + " ,");
                                    }
                                    builder.Append("writemode = " + dsMode);
                                }
                                else
                                {
                                    builder.Append("writemode = WriteMode." + WriteMode.None);
                                }
                            }
                            else if (key.Equals("DSWriteOption", StringComparison.InvariantCultureIgnoreCase) || key.Equals("updateopt", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The flags are tested in order: 0x4 gives WriteThru and 0x8 gives
                                // WriteBehind. When both are set, WriteThru is printed; when
                                // neither is set, or the BitSet is null, None is printed.
                                if (logItemParameters[key] is Tuple<string, BitSet>)
                                {
                                    Tuple<string, BitSet> dswriteTuple = (Tuple<string, BitSet>)logItemParameters[key];
                                    string dsMode = null;
                                    if (dswriteTuple.Item2 != null)
                                    {
                                        BitSet bitSet = dswriteTuple.Item2;
                                        if (bitSet.IsBitSet(0x4))
                                        {
                                            dsMode = "WriteMode." + WriteMode.WriteThru;
                                        }
                                        else if (bitSet.IsBitSet(0x8))
                                        {
                                            dsMode = "WriteMode." + WriteMode.WriteBehind;
                                        }
                                        else
                                        {
                                            dsMode = "WriteMode." + WriteMode.None;
                                        }
                                    }
                                    else
                                    {
                                        dsMode = "WriteMode." + WriteMode.None;
                                    }
                                    if (dswriteTuple.Item1 != null && dswriteTuple.Item1 != "")
                                    {
                                        builder.Append("providername = " + dswriteTuple.Item1 + " ,");
                                    }
                                    builder.Append("writemode = " + dsMode);
                                }
                                else
                                {
                                    builder.Append("writemode = WriteMode." + WriteMode.None);
                                }
                            }
                            else if (key.Equals("DSReadOption", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // ReadThru and ReadThruForced are named; any other mode prints
                                // None, and the provider name is printed first when it is
                                // non-empty.
                                if (logItemParameters[key] is Tuple<string, ReadMode>)
                                {
                                    Tuple<string, ReadMode> dsReadTuple = (Tuple<string, ReadMode>)logItemParameters[key];
                                    string dsMode = null;
                                    ReadMode bitSet = dsReadTuple.Item2;
                                    if (bitSet == ReadMode.ReadThru)
                                    {
                                        dsMode = "ReadMode." + ReadMode.ReadThru;
                                    }
                                    else if (bitSet == ReadMode.ReadThruForced)
                                    {
                                        dsMode = "ReadMode." + ReadMode.ReadThruForced;
                                    }
                                    else
                                    {
                                        dsMode = "ReadMode." + ReadMode.None;
                                    }
                                    if (dsReadTuple.Item1 != null && dsReadTuple.Item1 != "")
                                    {
                                        builder.Append("providername = " + dsReadTuple.Item1 + " ,");
                                    }
                                    builder.Append("readmode = " + dsMode);
                                }
                                else
                                {
                                    builder.Append("writemode = WriteMode." + WriteMode.None);
                                }
                            }
                            else if (key.Equals("expiration", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The value must be a Tuple<ExpirationType, long>, or the cast
                                // throws and the result becomes null. Item2 is a tick count and -1
                                // means none. For example, 6,000,000,000 ticks prints as 00:10:00.
                                Tuple<ExpirationType, long> expTuple = (Tuple<ExpirationType, long>)logItemParameters[key];
                                if (expTuple.Item1 == ExpirationType.None)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1);
                                }
                                else if (expTuple.Item1 == ExpirationType.Absolute)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1 + " ,");
                                    if (expTuple.Item2 != -1)
                                    {
                                        builder.Append("absoluteexpiration = " + TimeSpan.FromTicks(expTuple.Item2));
                                    }
                                    else
                                    {
                                        builder.Append(key + " = Cache.NoAbsoluteExpiration");
                                    }
                                }
                                else if (expTuple.Item1 == ExpirationType.Sliding)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1 + " ,");
                                    if (expTuple.Item2 != -1)
                                    {
                                        builder.Append("slidingexpiration = " + TimeSpan.FromTicks(expTuple.Item2));
                                    }
                                    else
                                    {
                                        builder.Append(key + " = Cache.NoAbsoluteExpiration");
                                    }
                                }
                            }
                            else if (key.Equals("lockhandle", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A null handle, or the string.Empty instance itself, prints
                                // "lockhandle = null"; any other value prints its text.
                                if (logItemParameters[key] != null)
                                {
                                    if (logItemParameters[key] == null || logItemParameters[key] == (object)string.Empty)
                                    {
                                        builder.Append(key + " = null");
                                    }
                                    else
                                    {
                                        builder.Append(key + " = " + logItemParameters[key]);
                                    }
                                }
                                else
                                {
                                    if (logItemParameters[key] != null)
                                    {
                                        builder.Append(key + " = " + logItemParameters[key]);
                                    }
                                    else
                                    {
                                        builder.Append(key + " = null");
                                    }
                                }
                            }
                            else if (key.Equals("streammode", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The value is unboxed as int: 0 prints Read, 1 None and 2 Write.
                                // Any other number leaves strMode null, which prints "streammode =
                                // ".
                                string strMode = null;
                                if ((int)logItemParameters[key] == 0)
                                {
                                    strMode = "StreamMode.Read";
                                }
                                else if ((int)logItemParameters[key] == 1)
                                {
                                    strMode = "StreamMode.None";
                                }
                                else if ((int)logItemParameters[key] == 2)
                                {
                                    strMode = "StreamMode.Write";
                                }
                                builder.Append(key + " = " + strMode);
                            }
                            else
                            {
                                // Every other key prints its value's ToString, or null.
                                if (logItemParameters[key] != null)
                                {
                                    builder.Append(key + " = " + logItemParameters[key]);
                                }
                                else
                                {
                                    builder.Append(key + " = null");
                                }
                            }
                        }

                        // For an "items" or "item" entry, related entries found elsewhere in the
                        // table are appended as well. Such an entry can therefore appear twice:
                        // once under its own key and once here.
                        if (key == "items" || key == "item")
                        {
                            if (logItemParameters.Contains("Tags".ToLower()))
                            {
                                Hashtable tempTable = logItemParameters["Tags".ToLower()] as Hashtable;
                                builder.Append("tags = ");
                                IDictionaryEnumerator cacheItemEnumerator = tempTable.GetEnumerator();
                                while (cacheItemEnumerator.MoveNext())
                                {
                                    if ((string)cacheItemEnumerator.Key == "tags-list")
                                    {
                                        if (cacheItemEnumerator.Value is System.Collections.ArrayList)
                                        {
                                            foreach (string tag in (System.Collections.ArrayList)cacheItemEnumerator.Value)
                                            {
                                                builder.Append(tag + ",");
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        builder.Append(cacheItemEnumerator.Value + ",");
                                    }
                                }
                                builder.Append(" ");
                            }
                            // QueryInfo prints only the values of its inner table, each followed
                            // by a comma.
                            if (logItemParameters.Contains("QueryInfo".ToLower()))
                            {
                                Hashtable tempTable = logItemParameters["QueryInfo".ToLower()] as Hashtable;
                                builder.Append("queryInfo = ");
                                foreach (string tag in tempTable.Keys)
                                {
                                    builder.Append(tempTable[tag] + ",");
                                }
                                builder.Append(" ");
                            }
                            // Here only the values of the named tags are printed, whereas the
                            // entry's own "namedtags" key prints key : value pairs.
                            if (logItemParameters.Contains("NamedTags".ToLower()))
                            {
                                Hashtable tempProj = logItemParameters["NamedTags".ToLower()] as Hashtable;
                                builder.Append("namedtags = ");
                                IDictionaryEnumerator cacheItemEnumerator = tempProj.GetEnumerator();
                                while (cacheItemEnumerator.MoveNext())
                                {
                                    if ((string)cacheItemEnumerator.Key == "named-tags-list")
                                    {
                                        if (cacheItemEnumerator.Value is Hashtable)
                                        {
                                            IDictionaryEnumerator projIterator = (cacheItemEnumerator.Value as Hashtable).GetEnumerator();
                                            while (projIterator.MoveNext())
                                            {
                                                builder.Append(projIterator.Value + ",");
                                            }
                                            break;
                                        }
                                    }
                                }
                                builder.Append(" ");
                            }
                            if (logItemParameters.Contains("Value".ToLower()))
                            {
                                builder.Append("value = " + logItemParameters["Value".ToLower()]);
                                builder.Append(" ");
                            }
                            if (key.Equals("expiration", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Tuple<ExpirationType, long> expTuple = (Tuple<ExpirationType, long>)logItemParameters[key];
                                if (expTuple.Item1 == ExpirationType.None)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1);
                                    
                                }
                                else if (expTuple.Item1 == ExpirationType.Absolute)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1 + " , ");
                                    if (expTuple.Item2 != -1)
                                    {
                                        builder.Append("absoluteexpiration = " + TimeSpan.FromTicks(expTuple.Item2));
                                    }
                                    else
                                    {
                                        builder.Append(key + " = Cache.NoAbsoluteExpiration");
                                    }

                                }
                                else if (expTuple.Item1 == ExpirationType.Sliding)
                                {
                                    builder.Append("expirationtype = ExpirationType." + expTuple.Item1 + " , ");
                                    if (expTuple.Item2 != -1)
                                    {
                                        builder.Append("slidingexpiration = " + TimeSpan.FromTicks(expTuple.Item2));
                                    }
                                    else
                                    {
                                        builder.Append(key + " = Cache.NoAbsoluteExpiration");
                                    }
                                }
                            }

                            // The lowercased name equals the literal used for the read, so
                            // presence and value refer to the same entry.
                            if (logItemParameters.Contains("group".ToLower()))
                            {
                                if (logItemParameters["group"] != null)
                                {
                                    builder.Append("group = " + logItemParameters["group"]);
                                }
                                else
                                {
                                    builder.Append("group = null");
                                }
                                builder.Append(" ");
                            }

                            if (logItemParameters.Contains("subgroup".ToLower()))
                            {
                                if (logItemParameters["subgroup"] != null)
                                {
                                    builder.Append("subgroup = " + logItemParameters["subgroup"]);
                                }
                                else
                                {
                                    builder.Append("subgroup = null");
                                }
                                builder.Append(" ");
                            }

                            if (logItemParameters.Contains("version".ToLower()))
                            {
                                if (logItemParameters["version"] != null)
                                {
                                    builder.Append("version = " + logItemParameters["version"]);
                                }
                                else
                                {
                                    builder.Append("version = null");
                                }
                                builder.Append(" ");
                            }

                            if (logItemParameters.Contains("priority".ToLower()))
                            {
                                if (logItemParameters["priority"] != null)
                                {
                                    builder.Append("priority = " + logItemParameters["priority"]);
                                }
                                else
                                {
                                    builder.Append("priority = null");
                                }
                                builder.Append(" ");
                            }

                            if (logItemParameters.Contains("itemremovecallback".ToLower()))
                            {
                                if (logItemParameters["itemremovecallback"] != null)
                                {
                                    builder.Append("itemremovecallback = " + logItemParameters["itemremovecallback"]);
                                }
                                else
                                {
                                    builder.Append("itemremovecallback = null");
                                }
                                builder.Append(" ");
                            }

                            if (logItemParameters.Contains("itemupdatecallback".ToLower()))
                            {
                                if (logItemParameters["itemupdatecallback"] != null)
                                {
                                    builder.Append("itemupdatecallback = " + logItemParameters["itemupdatecallback"]);
                                }
                                else
                                {
                                    builder.Append("itemupdatecallback = null");
                                }
                                builder.Append(" ");
                            }
                            if (logItemParameters.Contains("dependency"))
                            {
                                ArrayList dependenciesList = logItemParameters["dependency"] as ArrayList;
                                builder.Append("dependency = ");
                                if (dependenciesList != null && dependenciesList.Count > 0)
                                {
                                    IEnumerator depEnumerator = dependenciesList.GetEnumerator();
                                    while (depEnumerator.MoveNext())
                                    {
                                        if (depEnumerator.Current is ArrayList)
                                        {
                                            foreach (string item in (System.Collections.ArrayList)depEnumerator.Current)
                                            {
                                                builder.Append(item + " ");
                                            }
                                        }
                                        else
                                        {
                                            builder.Append(depEnumerator.Current + " ");
                                        }
                                    }
                                }
                                else
                                {
                                    builder.Append("null ");
                                }
                            }
                        }
                        // For "attributes", absoluteexpiration is read as DateTime ticks and shown
                        // in local time, with -1 meaning no absolute expiration; any dependency
                        // list is appended as well.
                        if (key == "attributes")
                        {
                            if (logItemParameters.Contains("absoluteexpiration".ToLower()))
                            {
                                if ((long)logItemParameters["absoluteexpiration"] != -1)
                                {
                                    builder.Append("absoluteexpiration = " + new DateTime((long)logItemParameters["absoluteexpiration"]).ToLocalTime().ToString());
                                }
                                else
                                {
                                    builder.Append("absoluteexpiration = Cache.NoAbsoluteExpiration");
                                }

                                builder.Append(" ");
                            }
                            if (logItemParameters.Contains("dependency"))
                            {
                                ArrayList dependenciesList = logItemParameters["dependency"] as ArrayList;
                                builder.Append("dependency = ");
                                if (dependenciesList != null && dependenciesList.Count > 0)
                                {
                                    IEnumerator depEnumerator = dependenciesList.GetEnumerator();
                                    while (depEnumerator.MoveNext())
                                    {
                                        if (depEnumerator.Current is ArrayList)
                                        {
                                            foreach (string item in (System.Collections.ArrayList)depEnumerator.Current)
                                            {
                                                builder.Append(item + " ");
                                            }
                                        }
                                        else
                                        {
                                            builder.Append(depEnumerator.Current + " ");
                                        }
                                    }
                                }
                                else
                                {
                                    builder.Append("null ");
                                }
                            }
                        }
                        // For "syncdependency", the password is never printed: any non-null value
                        // shows as ******. The user id and remote cache id are printed as they
                        // are.
                        if (key == "syncdependency")
                        {
                            if (logItemParameters.Contains("password".ToLower()))
                            {
                                if (logItemParameters["password"] != null)
                                {
                                    builder.Append("password = ******");
                                }
                                else
                                {
                                    builder.Append("password = null");
                                }
                                builder.Append(" ");
                            }
                            if (logItemParameters.Contains("userid".ToLower()))
                            {
                                if (logItemParameters["userid"] != null || !string.IsNullOrEmpty((string)logItemParameters["userid"]))
                                {
                                    builder.Append("userid = " + logItemParameters["userid"]);
                                }
                                else
                                {
                                    builder.Append("userid = null");
                                }
                                builder.Append(" ");
                            }
                            if (logItemParameters.Contains("remotecacheid".ToLower()))
                            {
                                if (logItemParameters["remotecacheid"] != null)
                                {
                                    builder.Append("remotecacheid = " + logItemParameters["remotecacheid"]);
                                }
                                else
                                {
                                    builder.Append("remotecacheid = null");
                                }
                                builder.Append(" ");
                            }
                        }


                        // Written after every entry, including the last, so two entries give "a =
                        // 1 , b = 2 , ".
                        builder.Append(" , ");
                    }
                }
                return builder.ToString();
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the lowercased name of the first public property of T, in the order reflection
        /// lists them, or null when T has no public properties.
        /// </summary>
        private string GetParameterName<T>(T item) where T : class
        {
            try
            {
                Type key = typeof(T);
                return key.GetProperties()[0].Name.ToLower();
            }
            catch
            { return null; }
        }
        /// <summary>
        /// Left empty, so the copy menu opens unchanged.
        /// </summary>
        private void _copyMenu_Opening(object sender, CancelEventArgs e)
        {

        }

        /// <summary>
        /// Copies every selected row, not just the one that was right-clicked, as its eight cells
        /// separated by spaces, one line per row.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _ = (sender as ToolStripItem).Owner.Tag;

            // With nothing selected, the clipboard is left untouched.
            if (listViewMonitor.SelectedItems.Count >= 1)
            {
                Clipboard.Clear();
                StringBuilder builder = new StringBuilder();
               
                foreach (ListViewItem item in listViewMonitor.SelectedItems)
                {
                    builder.Append(item.SubItems[0].Text.ToString() + " ");
                    builder.Append(item.SubItems[1].Text.ToString() + " ");
                    builder.Append(item.SubItems[2].Text.ToString() + " ");
                    builder.Append(item.SubItems[3].Text.ToString() + " ");
                    builder.Append(item.SubItems[4].Text.ToString() + " ");
                    builder.Append(item.SubItems[5].Text.ToString() + " ");
                    builder.Append(item.SubItems[6].Text.ToString() + " ");
                    builder.Append(item.SubItems[7].Text.ToString() + " ");
                    builder.Append("\n");
                }
                Clipboard.SetText(builder.ToString());

            }
        }


        #region Dump

        /// <summary>
        /// Sets up file output and the auto-stop timer for a running session and does nothing when
        /// logging has not started. It is called by Start and again after the preferences are
        /// confirmed.
        /// </summary>
        private void StartDumpingData()
        {
            if (_loggingStarted)
            {

                if (_path == null)
                {
                    _path = new DLgAPi(this);
                }
                // A cancelled preferences dialog means rows are shown but not written to the file.
                if (_path._cancel)
                {
                    WriteLogdata = false;
                }
                else
                { WriteLogdata = true; }

                try
                {
                    // A missing registry value returns the default 0, which, like a read or
                    // convert failure, falls back to 10000.
                    LogLimit = Convert.ToInt32(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogNumber", (Int16)0));
                    if (LogLimit == 0)
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogNumber", "10000");
                        LogLimit = 10000;
                    }

                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogNumber", "10000");
                    LogLimit = 10000;
                }
                // Each call creates a new file logger named after the lowercased cluster name and
                // writing to DumpFilePath. Failures here are swallowed, and WriteLogdata keeps the
                // value set above.
                if (!_path._cancel)
                {
                    try
                    {
                        _apilogger = new NCacheLogger();
                        if (DumpFilePath == null)
                        {
                            // GetLogPath fills the path only while it is null, so once a folder is
                            // chosen, later starts reuse it.
                            GetLogPath();
                        }

                        _apilogger.InitializeAPILogging(LoggerNames.APILogs, ClusterManager.Instance.Name.ToLower(), DumpFilePath);
                    }
                    catch { }
                }

                // Must run before the timer is built, because it sets _interval.
                GetAutomaticLoggingSettings();

                if (_autoEnabled)
                {
                    // Minutes are converted to milliseconds, so 30 gives 1,800,000. An Int16
                    // source keeps this within int range (32767 gives 1,966,020,000), but zero or
                    // a negative interval makes the Timer constructor throw an ArgumentException
                    // to the caller's catch.
                    _loggingTimer = new System.Timers.Timer(_interval * 60 * 1000);
                    _loggingTimer.Elapsed += OnTimedEvent;
                    // AutoReset makes it fire every interval. Each tick hands the stop handler to
                    // the UI thread, and the stop handler disposes this timer.
                    _loggingTimer.AutoReset = true;
                    _loggingTimer.Enabled = true;
                }
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Empties the list and the detail box while holding _syncLock, then lowers _clearListView
        /// so batches are shown again.
        /// </summary>
        private void ClearList()
        {
            using (new BusyCursor())
            {
                // Messages are pumped while waiting, so a batch blocked in Invoke can finish and
                // release the lock.
                while (!System.Threading.Monitor.TryEnter(_syncLock, 10))
                {
                    Application.DoEvents();
                }
                try
                {
                    try
                    {
                        // ListView.Clear removes the columns as well as the rows, so the eight
                        // columns are added back below in their original order.
                        listViewMonitor.Clear();
                        if (listViewMonitor.Columns.Count == 0)
                        {
                            listViewMonitor.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeaderDate, this.columnheaderServerNodeName,this.columnheaderClientNodeName, this.columnheaderClientID,this.columnheaderExecutionTime ,this.columnHeaderMethod, this.columnHeaderParameter, this.columnHeaderException });
                        }
                        _containerStyle.Clear();
                    }
                    catch
                    { }
                    finally
                    {
                        // Reset even when clearing fails; otherwise every later batch would be
                        // dropped.
                        _clearListView = false;
                    }
                }
                finally
                {
                    // The lock is released even if clearing throws.
                    System.Threading.Monitor.Exit(_syncLock);
                }
            }
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            // Set before ClearList waits, so a batch holding the lock returns at its next check
            // and the wait stays short.
            _clearListView = true;
            ClearList();
        }
        /// <summary>
        /// Delegate type that matches SetItemHandler's signature.
        /// </summary>
        delegate void SetItemCallback(ListViewItem item);
        /// <summary>
        /// Auto-stop fires on a timer thread and reuses the stop handler, which is marshalled onto
        /// the UI thread.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (InvokeRequired)
                {
                    // BeginInvoke does not wait, so the timer thread returns at once while the UI
                    // thread runs the stop.
                    BeginInvoke((MethodInvoker)delegate { _btnStopLogging_Click(source, e); });
                }
                else
                {
                    _btnStopLogging_Click(source, e);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// Copies the selected rows under a header line, padding each cell to a fixed width: 20,
        /// 20, 20, 40, 20, 200 and 200 characters, with the exception cell left unpadded. PadRight
        /// never truncates, so a cell longer than its width pushes the later cells to the right.
        /// </summary>
        private void _copyWithHeader_Click(object sender, EventArgs e)
        {
            _ = (sender as ToolStripItem).Owner.Tag;
            StringBuilder builder = new StringBuilder();
            
            if (listViewMonitor.SelectedItems.Count >= 1)
            {
                try
                {
                    builder.Append("TimeStamp ".PadRight(20) + "Server ".PadRight(20) + "ClientIP ".PadRight(20) + "ProcessID ".PadRight(40) + "Execution Time ".PadRight(20) + "Method ".PadRight(200) + "Parameters ".PadRight(200) + "Exception \n");
                }
                catch { }
                Clipboard.Clear();
                foreach (ListViewItem item in listViewMonitor.SelectedItems)
                {
                    // The text "abc" becomes "abc" followed by 17 spaces.
                    builder.Append(item.SubItems[0].Text.ToString().PadRight(20));
                    builder.Append(item.SubItems[1].Text.ToString().PadRight(20));
                    builder.Append(item.SubItems[2].Text.ToString().PadRight(20));
                    builder.Append(item.SubItems[3].Text.ToString().PadRight(40));
                    builder.Append(item.SubItems[4].Text.ToString().PadRight(20));
                    builder.Append(item.SubItems[5].Text.ToString().PadRight(200));
                    builder.Append(item.SubItems[6].Text.ToString().PadRight(200));
                    builder.Append(item.SubItems[7].Text.ToString() + " ");
                    builder.Append("\n");
                }
                Clipboard.SetText(builder.ToString());
            }
        }

        /// <summary>
        /// Shows the preferences dialog. Cancel turns off file writing and returns; otherwise a
        /// running timer is disposed and StartDumpingData rebuilds the logger, the row limit and
        /// the timer. StartDumpingData does nothing while logging is stopped, so the new settings
        /// then take effect at the next Start.
        /// </summary>
        private void _prefrence_Click(object sender, EventArgs e)
        {
            try
            {
                if (_path == null)
                {
                    _path = new DLgAPi(this);
                }
                try
                {
                    _path.ShowDialog();
                }
                catch (ObjectDisposedException)
                {
                    _path = new DLgAPi(this);
                    _path.ShowDialog();
                }
                _path.BringToFront();
                if (_path._cancel)
                {
                    WriteLogdata = false;
                    return;
                }
                if (_loggingTimer != null)
                {
                    // A timer that is already disabled is left as it is.
                    if (_loggingTimer.Enabled)
                    {
                        _loggingTimer.Stop();
                        _loggingTimer.Dispose();
                    }
                }
                StartDumpingData();
            }
            catch (Exception ex)
            {
                ErrorLogger.WriteToLog(ex);
            }
        }

        /// <summary>
        /// _disposed is set first so that a batch still in flight stops touching the list before
        /// the controls are released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Monitor Console Related
        /// <summary>
        /// Gives a quarter of the list's height to the detail box: a 192-pixel list becomes 144
        /// pixels and the box 48.
        /// </summary>
        private void ReSizeWindow()
        {
            var count = PnlFill.Size.Width;
            int perfectCount = (int)(listViewMonitor.Height * 0.25);

            listViewMonitor.Height = listViewMonitor.Height - perfectCount;

            _containerStyle.Height = perfectCount;
            listViewMonitor.Refresh();
            _containerStyle.Refresh();
            this.ResumeLayout(false);
        }

        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ColumnHeader columnHeaderDate;
        private System.Windows.Forms.ColumnHeader columnheaderServerNodeName;
        private System.Windows.Forms.ColumnHeader columnheaderClientNodeName;
        private System.Windows.Forms.ColumnHeader columnHeaderMethod;
        private System.Windows.Forms.ColumnHeader columnHeaderParameter;
        private System.Windows.Forms.ColumnHeader columnHeaderException;
        private System.Windows.Forms.ColumnHeader columnheaderExecutionTime;
        private System.Windows.Forms.ColumnHeader columnheaderClientID;
        /// <summary>
        /// Despite its name, this is the toolbar strip that holds every button; the Clear button is
        /// toolStripButton1.
        /// </summary>
        private System.Windows.Forms.ToolStrip _btnClear;
        private System.Windows.Forms.ToolStripButton _btnStartLogging;
        private System.Windows.Forms.ToolStripButton _btnStopLogging;
        private System.Windows.Forms.ToolStripButton _prefrence;
        private System.Windows.Forms.ToolStripButton _btnPause;
        private System.Windows.Forms.ToolStripButton _btnResume;
        private System.Windows.Forms.ContextMenuStrip _copyMenu;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        /// <summary>
        /// The Clear button, wired to ClearButton_Click.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButton1;
        /// <summary>
        /// ShowAlways lets the cell tooltips appear even when the form is not active.
        /// </summary>
        private System.Windows.Forms.ToolTip _toolTip;
        private System.Windows.Forms.ToolStripMenuItem _copyWithHeader;
        /// <summary>
        /// Read-only box docked at the bottom that shows the details of the clicked row.
        /// </summary>
        private System.Windows.Forms.RichTextBox _containerStyle;

        /// <summary>
        /// The column order set here defines sub-item indexes 0 to 7, which the detail text, both
        /// copy actions and Logdata rely on; ClearList restores the same order. MouseMove on the
        /// list is wired to List_MouseHover.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(APILoggingConsoleWidget));
            this.columnHeaderDate = new System.Windows.Forms.ColumnHeader();
            this.columnheaderServerNodeName = new System.Windows.Forms.ColumnHeader();
            this.columnheaderClientNodeName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderMethod = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderParameter = new System.Windows.Forms.ColumnHeader();
            this.columnheaderExecutionTime = new System.Windows.Forms.ColumnHeader();
            this.columnheaderClientID = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderException = new System.Windows.Forms.ColumnHeader();
            this._btnClear = new System.Windows.Forms.ToolStrip();
            this._btnStartLogging = new System.Windows.Forms.ToolStripButton();
            this._btnStopLogging = new System.Windows.Forms.ToolStripButton();
            this._btnPause = new System.Windows.Forms.ToolStripButton();
            this._btnResume = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this._prefrence = new System.Windows.Forms.ToolStripButton();
            this._copyMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._copyWithHeader = new System.Windows.Forms.ToolStripMenuItem();
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            this._containerStyle = new System.Windows.Forms.RichTextBox();
            this.PnlFill.SuspendLayout();
            this._btnClear.SuspendLayout();
            this._copyMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // listViewMonitor
            // 
            this.listViewMonitor.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnHeaderDate, this.columnheaderServerNodeName, this.columnheaderClientNodeName, this.columnheaderClientID, this.columnheaderExecutionTime, this.columnHeaderMethod, this.columnHeaderParameter, this.columnHeaderException });
            this.listViewMonitor.FullRowSelect = true;
            this.listViewMonitor.Location = new System.Drawing.Point(0, 25);
            this.listViewMonitor.Size = new System.Drawing.Size(486, 192);
            this.listViewMonitor.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listViewMonitor_MouseClick);
            this.listViewMonitor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.List_MouseHover);
            // 
            // PnlFill
            // 
            this.PnlFill.Controls.Add(this._containerStyle);
            this.PnlFill.Controls.Add(this._btnClear);
            this.PnlFill.Size = new System.Drawing.Size(486, 325);
            this.PnlFill.Controls.SetChildIndex(this._btnClear, 0);
            this.PnlFill.Controls.SetChildIndex(this._containerStyle, 0);
            this.PnlFill.Controls.SetChildIndex(this.listViewMonitor, 0);
            // 
            // columnHeaderDate
            // 
            this.columnHeaderDate.Text = "Time Stamp";
            this.columnHeaderDate.Width = 79;
            // 
            // columnheaderServerNodeName
            // 
            this.columnheaderServerNodeName.Text = "Server Node";
            this.columnheaderServerNodeName.Width = 90;
            // 
            // columnheaderClientNodeName
            // 
            this.columnheaderClientNodeName.Text = "Client Node";
            this.columnheaderClientNodeName.Width = 79;
            // 
            // columnHeaderMethod
            // 
            this.columnHeaderMethod.Text = "Method";
            this.columnHeaderMethod.Width = 100;
            // 
            // columnHeaderParameter
            // 
            this.columnHeaderParameter.Text = "Parameter";
            this.columnHeaderParameter.Width = 100;
            // 
            // columnheaderExecutionTime
            // 
            this.columnheaderExecutionTime.Text = "Execution Time";
            this.columnheaderExecutionTime.Width = 79;
            // 
            // columnheaderClientID
            // 
            this.columnheaderClientID.Text = "Client ID";
            this.columnheaderClientID.Width = 79;
            // 
            // columnHeaderException
            // 
            this.columnHeaderException.Text = "Exception";
            this.columnHeaderException.Width = 100;
            // 
            // _btnClear
            // 
            this._btnClear.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this._btnStartLogging, this._btnStopLogging, this._btnPause, this._btnResume, this.toolStripButton1, this._prefrence });
            this._btnClear.Location = new System.Drawing.Point(0, 0);
            this._btnClear.Name = "_toolStripReportView";
            this._btnClear.Size = new System.Drawing.Size(486, 25);
            this._btnClear.TabIndex = 4;
            this._btnClear.Text = "Report ToolStrip";
            // 
            // _btnStartLogging
            // 
            this._btnStartLogging.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._btnStartLogging.Image = ((System.Drawing.Image)(resources.GetObject("_btnStartLogging.Image")));
            this._btnStartLogging.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._btnStartLogging.Name = "_btnStartLogging";
            this._btnStartLogging.Size = new System.Drawing.Size(23, 22);
            this._btnStartLogging.Text = "Start Logging";
            this._btnStartLogging.ToolTipText = "Start Logging";
            this._btnStartLogging.Click += new System.EventHandler(this._btnStartLogging_Click);
            // 
            // _btnStopLogging
            // 
            this._btnStopLogging.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._btnStopLogging.Image = ((System.Drawing.Image)(resources.GetObject("_btnStopLogging.Image")));
            this._btnStopLogging.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._btnStopLogging.Name = "_btnStopLogging";
            this._btnStopLogging.Size = new System.Drawing.Size(23, 22);
            this._btnStopLogging.Text = "Stop Logging";
            this._btnStopLogging.ToolTipText = "Stop Logging";
            this._btnStopLogging.Visible = false;
            this._btnStopLogging.Click += new System.EventHandler(this._btnStopLogging_Click);
            // 
            // _btnPause
            // 
            this._btnPause.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._btnPause.Image = ((System.Drawing.Image)(resources.GetObject("_btnPause.Image")));
            this._btnPause.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._btnPause.Name = "_btnPause";
            this._btnPause.Size = new System.Drawing.Size(23, 22);
            this._btnPause.Text = "Pause";
            this._btnPause.ToolTipText = "Pause";
            this._btnPause.Click += new System.EventHandler(this._btnPause_Click);
            // 
            // _btnResume
            // 
            this._btnResume.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._btnResume.Image = ((System.Drawing.Image)(resources.GetObject("_btnResume.Image")));
            this._btnResume.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._btnResume.Name = "_btnResume";
            this._btnResume.Size = new System.Drawing.Size(23, 22);
            this._btnResume.Text = "Resume";
            this._btnResume.ToolTipText = "Resume";
            this._btnResume.Visible = false;
            this._btnResume.Click += new System.EventHandler(this._btnResume_Click);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton1.Text = "Clear";
            this.toolStripButton1.Click += new System.EventHandler(this.ClearButton_Click);
            // 
            // _prefrence
            // 
            this._prefrence.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._prefrence.Image = ((System.Drawing.Image)(resources.GetObject("_prefrence.Image")));
            this._prefrence.ImageTransparentColor = System.Drawing.Color.Magenta;
            this._prefrence.Name = "_prefrence";
            this._prefrence.Size = new System.Drawing.Size(23, 22);
            this._prefrence.Text = "Prefrences";
            this._prefrence.ToolTipText = "Prefrences";
            this._prefrence.Click += new System.EventHandler(this._prefrence_Click);
            // 
            // _copyMenu
            // 
            this._copyMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.copyToolStripMenuItem, this._copyWithHeader });
            this._copyMenu.Name = "_copyMenu";
            this._copyMenu.Size = new System.Drawing.Size(170, 48);
            this._copyMenu.Opening += new System.ComponentModel.CancelEventHandler(this._copyMenu_Opening);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(169, 22);
            this.copyToolStripMenuItem.Text = "Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // _copyWithHeader
            // 
            this._copyWithHeader.Name = "_copyWithHeader";
            this._copyWithHeader.Size = new System.Drawing.Size(169, 22);
            this._copyWithHeader.Text = "Copy with Header";
            this._copyWithHeader.Click += new System.EventHandler(this._copyWithHeader_Click);
            // 
            // _toolTip
            // 
            this._toolTip.ShowAlways = true;
            // 
            // _containerStyle
            // 
            this._containerStyle.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._containerStyle.Location = new System.Drawing.Point(0, 217);
            this._containerStyle.Name = "_containerStyle";
            this._containerStyle.ReadOnly = true;
            this._containerStyle.Size = new System.Drawing.Size(486, 108);
            this._containerStyle.TabIndex = 5;
            this._containerStyle.Text = "";
            // 
            // APILoggingConsoleWidget
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(486, 348);
            this.Name = "APILoggingConsoleWidget";
            this.Controls.SetChildIndex(this.PnlFill, 0);
            this.PnlFill.ResumeLayout(false);
            this.PnlFill.PerformLayout();
            this._btnClear.ResumeLayout(false);
            this._btnClear.PerformLayout();
            this._copyMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
