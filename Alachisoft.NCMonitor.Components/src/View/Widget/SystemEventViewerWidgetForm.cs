/*
 * Lists system event log entries from cluster nodes, newest first, with type, node, date, time,
 * event id, source and a shortened message. Incoming batches are turned into rows under _eventLock
 * and, when off the UI thread, posted to SetItemHandler, which trims the list to the configured
 * log limit. UpdateSettings sets that limit and registers the chosen event sources with each
 * system event controller. Double-clicking a row opens one shared dialog with the full event held
 * in the row's Tag.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;
using Alachisoft.NCMonitor.Components.View.Dialogs;
using System.Resources;
using System.ComponentModel;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public class SystemEventViewerWidgetForm : ListViewWidgetFormBase, IEventViewerWidget
    {
        #region Data Members
        /// <summary>
        /// A single dialog instance is reused for every double-click.
        /// </summary>
        private EventDialog _eventDialog = new EventDialog();
        private Object _syncLock = new Object();
        private Object _eventLock = new Object();
        /// <summary>
        /// Number of message characters shown in the list before "..." is appended.
        /// </summary>
        private const int DEFAULT_MESSAGE_DESCRIPTION = 25;
        /// <summary>
        /// Starts at 0 until UpdateSettings runs. While it is 0, a row posted to SetItemHandler
        /// into an empty list is removed right after it is inserted.
        /// </summary>
        private int _logLimit;
        private System.Windows.Forms.ColumnHeader columnHeaderType;
        private System.Windows.Forms.ColumnHeader columnHeaderDate;
        private System.Windows.Forms.ColumnHeader columnHeaderNodeName;
        private System.Windows.Forms.ColumnHeader columnHeaderSource;
        private System.Windows.Forms.ColumnHeader columnHeaderTime;
        private System.Windows.Forms.ColumnHeader columnHeaderMessage;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList _imageListEventViewer;
        private System.Windows.Forms.ColumnHeader columnHeaderEventID;

        #endregion


        #region Constructor

        public SystemEventViewerWidgetForm()
        {
            InitializeComponent();
        }
        #endregion

        #region IEventViewerWidget Members
        public void OnEventViewerDetails(object sender, EventViewerEventArgs e)
        {
            lock (_eventLock)
            {
                foreach (EventViewerEvent item in e.EventDetails)
                {
                    ListViewItem viewerItem = new ListViewItem();
                    // Audit types share the info image (2). Images 0 and 1 are the warning and
                    // error icons. A type not listed leaves the text empty and the image unset.
                    switch (item.EventType)
                    {
                        case System.Diagnostics.EventLogEntryType.Information:
                            viewerItem.ImageIndex = 2; viewerItem.Text = "Information";
                            break;
                        case System.Diagnostics.EventLogEntryType.Warning:
                            viewerItem.ImageIndex = 0; viewerItem.Text = "Warning";
                            break;
                        case System.Diagnostics.EventLogEntryType.Error:
                            viewerItem.ImageIndex = 1; viewerItem.Text = "Error";
                            break;
                        case System.Diagnostics.EventLogEntryType.FailureAudit:
                            viewerItem.ImageIndex = 2; viewerItem.Text = "Failure Audit";
                            break;
                        case System.Diagnostics.EventLogEntryType.SuccessAudit:
                            viewerItem.ImageIndex = 2; viewerItem.Text = "Success Audit";
                            break;
                    }

                    // Stamps the reporting node onto the event object itself, so the dialog opened
                    // from this row can show it.
                    item.Machine = e.Node;

                    // Subitems follow the column order Node, Date, Time, Source, Event, Message.
                    // Event is drawn before Source only through DisplayIndex.
                    viewerItem.SubItems.Add(e.Node);
                    viewerItem.SubItems.Add(item.TimeGenerated.Date.ToShortDateString());
                    viewerItem.SubItems.Add(item.TimeGenerated.ToString("hh:mm:ss tt"));
                    viewerItem.SubItems.Add(item.Source);
                    viewerItem.SubItems.Add(item.InstanceID.ToString());
                    
                  // Example: a 40-character message shows as its first 25 characters plus "...",
                  // which is 28 characters.
                  string msg=item.Message;
                  
                  if(item.Message.Length > DEFAULT_MESSAGE_DESCRIPTION)
                  {
                      msg=item.Message.Substring(0,DEFAULT_MESSAGE_DESCRIPTION)+ "...";
                  }
                  viewerItem.SubItems.Add(msg);
                    // The full event stays on the row for the double-click dialog.
                    viewerItem.Tag = item;
                    if (listViewMonitor.InvokeRequired)
                    {
                        SetItemCallback setItem = new SetItemCallback(SetItemHandler);
                        this.BeginInvoke(setItem, new object[] { viewerItem });
                    }
                    else
                    {
                        listViewMonitor.Items.Insert(0, viewerItem);
                    }
                }
            }
        }

        delegate void SetItemCallback(ListViewItem item);

        /// <summary>
        /// The newest row goes to the top. Once the count exceeds _logLimit, the bottom row, which
        /// is the oldest, is dropped, one row per insert.
        /// </summary>
        protected void SetItemHandler(ListViewItem item)
        {
            //Add Item in ListView
            listViewMonitor.SuspendLayout();
            listViewMonitor.Items.Insert(0, item);
            if (listViewMonitor.Items.Count > _logLimit)
            {
                listViewMonitor.Items.RemoveAt(listViewMonitor.Items.Count - 1);
            }
            listViewMonitor.ResumeLayout();
  
        }
#endregion

        #region ICollectionListener Members
        /// <summary>
        /// Base settings are applied first. The log limit is taken even when no sources are
        /// configured, since the null check comes after it.
        /// </summary>
        public override void UpdateSettings(Alachisoft.NCMonitor.Components.DOM.Preferences.PreferenceConfig preferenceConfig)
        {
            base.UpdateSettings(preferenceConfig);
            _logLimit = preferenceConfig.SystemAlerts.LogLimit;
            if (preferenceConfig.SystemAlerts.Sources == null)
                return;
            // Only SystemEventController instances receive the source names, as one array per
            // controller.
            foreach (Controller.IController controller in this._controllers.Values)
            {
                if (controller is Controller.NCache.Server.SystemEventController)
                {
                    Controller.NCache.Server.SystemEventController systemController = (Controller.NCache.Server.SystemEventController)controller;
                    List<string> sources = new List<string>();
                    foreach (DOM.Preferences.SystemAlertSourceConfig source in preferenceConfig.SystemAlerts.Sources)
                    {
                        sources.Add(source.Name);
                    }
                    systemController.RegisterSources(sources.ToArray());
                }
            }
        }
        #endregion

        /// <summary>
        /// Hit-testing finds the row under the cursor. Clicks on empty space do nothing.
        /// </summary>
        private void listViewMonitor_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo info = listViewMonitor.HitTest(e.Location);
            if (info.Item != null)
            {
                EventViewerEvent item = (EventViewerEvent)info.Item.Tag;
                // The dialog is refilled with this event, shown if hidden, and raised above other
                // windows.
                _eventDialog.Initialize(item);
                if(!_eventDialog.Visible)
                    _eventDialog.Show();
                _eventDialog.BringToFront();
            }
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
        /// Columns are added in the same order as the row subitems. Setting DisplayIndex swaps
        /// Event and Source on screen without changing subitem positions.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SystemEventViewerWidgetForm));
            this.columnHeaderType = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderDate = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderNodeName = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderSource = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderTime = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderMessage = new System.Windows.Forms.ColumnHeader();
            this._imageListEventViewer = new System.Windows.Forms.ImageList(this.components);
            this.columnHeaderEventID = new System.Windows.Forms.ColumnHeader();
            this.PnlFill.SuspendLayout();
            this.SuspendLayout();
            // 
            // listViewMonitor
            // 
            this.listViewMonitor.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderType,
            this.columnHeaderNodeName,
            this.columnHeaderDate,
            this.columnHeaderTime,
            this.columnHeaderSource,
            this.columnHeaderEventID,
            this.columnHeaderMessage});
            this.listViewMonitor.FullRowSelect = true;
            this.listViewMonitor.SmallImageList = this._imageListEventViewer;
            this.listViewMonitor.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listViewMonitor_MouseDoubleClick);
            // 
            // columnHeaderType
            // 
            this.columnHeaderType.Text = "Type";
            this.columnHeaderType.Width = 79;
            // 
            // columnHeaderDate
            // 
            this.columnHeaderDate.Text = "Date";
            this.columnHeaderDate.Width = 79;
            // 
            // columnHeaderNodeName
            // 
            this.columnHeaderNodeName.Text = "Node";
            this.columnHeaderNodeName.Width = 90;
            // 
            // columnHeaderSource
            // 
            this.columnHeaderSource.DisplayIndex = 5;
            this.columnHeaderSource.Text = "Source";
            // 
            // columnHeaderTime
            // 
            this.columnHeaderTime.Text = "Time";
            // 
            // columnHeaderMessage
            // 
            this.columnHeaderMessage.Text = "Message";
            // 
            // _imageListEventViewer
            // 
            this._imageListEventViewer.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imageListEventViewer.ImageStream")));
            this._imageListEventViewer.TransparentColor = System.Drawing.Color.Transparent;
            this._imageListEventViewer.Images.SetKeyName(0, "Warning.png");
            this._imageListEventViewer.Images.SetKeyName(1, "error.png");
            this._imageListEventViewer.Images.SetKeyName(2, "info.png");
            // 
            // columnHeaderEventID
            // 
            this.columnHeaderEventID.DisplayIndex = 4;
            this.columnHeaderEventID.Text = "Event";
            // 
            // SystemEventViewerWidgetForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(497, 218);
            this.Name = "SystemEventViewerWidgetForm";
            this.PnlFill.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
