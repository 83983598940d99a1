using System;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCMonitor.Components.View.Dialogs
{
    internal class DLgAPi : System.Windows.Forms.Form
    {

        private Alachisoft.NCMonitor.Components.View.Widget.APILoggingConsoleWidget _reportViewWidget;

        private Ookii.Dialogs.VistaFolderBrowserDialog _openFolderDlg = new Ookii.Dialogs.VistaFolderBrowserDialog();
        private string DefaultPath;
        private int _numLogs;
        private int _timeInterval = 30;
        public bool _cancel = true;
        private object _lock = new object();
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Button _btnClose;
        private System.Windows.Forms.Label lblCompany;
        private System.Windows.Forms.Label lblBottom;
        public System.Windows.Forms.TextBox _txtFile;
        private System.Windows.Forms.Button _btnBrowse;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.NumericUpDown _numTime;
        private System.Windows.Forms.Button _btnOk;
        private System.Windows.Forms.CheckBox _loggingEnabled;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.NumericUpDown _noOfLogs;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label _lblPath;

        /// <summary>
        /// Constructor.
        /// </summary>
        public DLgAPi(Alachisoft.NCMonitor.Components.View.Widget.IWidget widget)
        {
            string defaultLogPath;
            if (widget is Alachisoft.NCMonitor.Components.View.Widget.APILoggingConsoleWidget)
            {
                _reportViewWidget = (Alachisoft.NCMonitor.Components.View.Widget.APILoggingConsoleWidget)widget;
            }
            InitializeComponent();
            try
            {
                try
                {
                    _numLogs = Convert.ToInt32(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogNumber"));
                    if (_numLogs == 0)
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogNumber", "10000");
                        _numLogs = 10000;
                    }

                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogNumber", "10000");
                    _numLogs = 10000;
                }
                try
                {
                    _timeInterval = Convert.ToInt32(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "Interval"));
                    if (_timeInterval == 0)
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Interval", "30");
                        _timeInterval = 30;
                    }
                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Interval", "30");
                    _timeInterval = 30;
                }

                DefaultPath = System.IO.Path.Combine(AppUtil.InstallDir.ToString(), System.IO.Path.Combine("log-files", System.IO.Path.Combine("NCacheMonitor", "API Logs")));
                if (!System.IO.Directory.Exists(DefaultPath))
                {
                    System.IO.Directory.CreateDirectory(DefaultPath);
                }

                try
                {
                    defaultLogPath = (string)RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogPath");

                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogPath", DefaultPath);
                    defaultLogPath = DefaultPath;
                }

                if ((!string.IsNullOrEmpty(defaultLogPath) || (!HelperMethods.IsNullOrWhiteSpace(defaultLogPath))))
                {
                    DefaultPath = defaultLogPath;
                    _txtFile.Text = defaultLogPath;
                }
                else
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "LogPath", DefaultPath);
                    defaultLogPath = DefaultPath;
                    _txtFile.Text = defaultLogPath;
                }

                _numTime.Value = _timeInterval;
                bool enabled = false;
                string enabledText = "False";
                try
                {
                    enabledText = (string)RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "Enabled");

                    if (string.IsNullOrEmpty(enabledText))
                    {
                        RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Enabled", "False");
                        enabledText = "False";
                    }

                }
                catch
                {
                    RegHelper.NewUserKey(RegHelper.MONITOR_OPTIONS, "Enabled", "False");
                    enabledText = "False";
                }

                try
                {
                    enabled = System.Convert.ToBoolean(enabledText);
                }
                catch
                {
                    enabled = false;
                }

                if (enabled)
                {
                    _cancel = false;
                    _lblPath.Enabled = true;
                    _txtFile.Enabled = true;
                    _btnBrowse.Enabled = true;
                    _loggingEnabled.Checked = true;

                }
                else
                {
                    _lblPath.Enabled = false;
                    _txtFile.Enabled = false;
                    _btnBrowse.Enabled = false;
                    _loggingEnabled.Checked = false;
                }
                _noOfLogs.Value = _numLogs;
            }
            catch
            {

            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DLgAPi));
            this.topPanel = new System.Windows.Forms.Panel();
            this._btnClose = new System.Windows.Forms.Button();
            this.lblCompany = new System.Windows.Forms.Label();
            this.lblBottom = new System.Windows.Forms.Label();
            this._txtFile = new System.Windows.Forms.TextBox();
            this._btnBrowse = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this._numTime = new System.Windows.Forms.NumericUpDown();
            this._btnOk = new System.Windows.Forms.Button();
            this._loggingEnabled = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this._noOfLogs = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this._lblPath = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this._numTime)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._noOfLogs)).BeginInit();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("topPanel.BackgroundImage")));
            this.topPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Location = new System.Drawing.Point(0, 0);
            this.topPanel.Name = "topPanel";
            this.topPanel.Size = new System.Drawing.Size(574, 65);
            this.topPanel.TabIndex = 0;
            // 
            // _btnClose
            // 
            this._btnClose.Location = new System.Drawing.Point(485, 351);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(75, 23);
            this._btnClose.TabIndex = 21;
            this._btnClose.Text = "&Close";
            this._btnClose.UseVisualStyleBackColor = true;
            this._btnClose.Click += new System.EventHandler(this._btnClose_Click);
            // 
            // lblCompany
            // 
            this.lblCompany.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCompany.Location = new System.Drawing.Point(12, 187);
            this.lblCompany.Name = "lblCompany";
            this.lblCompany.Size = new System.Drawing.Size(121, 22);
            this.lblCompany.TabIndex = 17;
            this.lblCompany.Text = "Stop logging after:";
            this.lblCompany.Click += new System.EventHandler(this.lblCompany_Click);
            // 
            // lblBottom
            // 
            this.lblBottom.Location = new System.Drawing.Point(12, 81);
            this.lblBottom.Name = "lblBottom";
            this.lblBottom.Size = new System.Drawing.Size(550, 30);
            this.lblBottom.TabIndex = 20;
            this.lblBottom.Text = "Specify the maximum number of logs to be displayed in monitoring console. On reac" +
    "hing this limit, older entries will automatically be deleted from view.";
            this.lblBottom.Click += new System.EventHandler(this.lblBottom_Click);
            // 
            // _txtFile
            // 
            this._txtFile.Location = new System.Drawing.Point(93, 306);
            this._txtFile.Name = "_txtFile";
            this._txtFile.Size = new System.Drawing.Size(386, 20);
            this._txtFile.TabIndex = 24;
            // 
            // _btnBrowse
            // 
            this._btnBrowse.Location = new System.Drawing.Point(485, 303);
            this._btnBrowse.Name = "_btnBrowse";
            this._btnBrowse.Size = new System.Drawing.Size(43, 23);
            this._btnBrowse.TabIndex = 23;
            this._btnBrowse.Text = "...";
            this._btnBrowse.UseVisualStyleBackColor = true;
            this._btnBrowse.Click += new System.EventHandler(this._btnBrowse_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(287, 187);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(43, 13);
            this.label1.TabIndex = 26;
            this.label1.Text = "minutes";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            // 
            // _numTime
            // 
            this._numTime.Location = new System.Drawing.Point(189, 185);
            this._numTime.Name = "_numTime";
            this._numTime.Size = new System.Drawing.Size(80, 20);
            this._numTime.TabIndex = 25;
            this._numTime.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // _btnOk
            // 
            this._btnOk.Location = new System.Drawing.Point(404, 351);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new System.Drawing.Size(75, 23);
            this._btnOk.TabIndex = 27;
            this._btnOk.Text = "OK";
            this._btnOk.UseVisualStyleBackColor = true;
            this._btnOk.Click += new System.EventHandler(this._btnOk_Click);
            // 
            // _loggingEnabled
            // 
            this._loggingEnabled.AutoSize = true;
            this._loggingEnabled.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this._loggingEnabled.Location = new System.Drawing.Point(13, 282);
            this._loggingEnabled.Name = "_loggingEnabled";
            this._loggingEnabled.Size = new System.Drawing.Size(133, 17);
            this._loggingEnabled.TabIndex = 28;
            this._loggingEnabled.Text = "Enable file logging :";
            this._loggingEnabled.UseVisualStyleBackColor = true;
            this._loggingEnabled.CheckedChanged += new System.EventHandler(this._loggingEnabled_CheckedChanged);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 117);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(550, 19);
            this.label3.TabIndex = 31;
            this.label3.Text = "Please note that setting a bigger number here will  make monitor consume more mem" +
    "ory.";
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(12, 156);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(159, 16);
            this.label4.TabIndex = 32;
            this.label4.Text = "Maximum number of logs:";
            // 
            // _noOfLogs
            // 
            this._noOfLogs.Location = new System.Drawing.Point(189, 154);
            this._noOfLogs.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this._noOfLogs.Minimum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this._noOfLogs.Name = "_noOfLogs";
            this._noOfLogs.Size = new System.Drawing.Size(80, 20);
            this._noOfLogs.TabIndex = 33;
            this._noOfLogs.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 230);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(550, 32);
            this.label2.TabIndex = 34;
            this.label2.Text = "API calls can also be logged to a file. Maximum limit on the number of log entrie" +
    "s specified above does not apply to file logging.";
            // 
            // _lblPath
            // 
            this._lblPath.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblPath.Location = new System.Drawing.Point(32, 306);
            this._lblPath.Name = "_lblPath";
            this._lblPath.Size = new System.Drawing.Size(55, 22);
            this._lblPath.TabIndex = 35;
            this._lblPath.Text = "Path :";
            // 
            // DLgAPi
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(574, 388);
            this.Controls.Add(this._lblPath);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._noOfLogs);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this._loggingEnabled);
            this.Controls.Add(this._btnOk);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._numTime);
            this.Controls.Add(this.lblBottom);
            this.Controls.Add(this._txtFile);
            this.Controls.Add(this._btnBrowse);
            this.Controls.Add(this._btnClose);
            this.Controls.Add(this.lblCompany);
            this.Controls.Add(this.topPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DLgAPi";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Log API Calls to File";
            this.Load += new System.EventHandler(this.AboutDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this._numTime)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._noOfLogs)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private void AboutDialog_Load(object sender, System.EventArgs e)
        {
        }

        private void _btnClose_Click(object sender, System.EventArgs e)
        {
            _cancel = true;
            this.DialogResult = DialogResult.Cancel;
        }

        private void lblCompany_Click(object sender, System.EventArgs e)
        {

        }

        private void _btnOk_Click(object sender, System.EventArgs e)
        {
            _cancel = false;
            if (_txtFile.Text != null)
            {
                _reportViewWidget.DumpFilePath = _txtFile.Text;
            }
            this.DialogResult = DialogResult.OK;
            if (_txtFile.Text != null)
            {
                RegHelper.SetRegValueInCurrentUser(RegHelper.MONITOR_OPTIONS, "LogPath", (object)_txtFile.Text);
                _txtFile.Text = (string)RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogPath");
                DefaultPath = _txtFile.Text;
            }
            else
            {
                _txtFile.Text = DefaultPath;
            }

            RegHelper.SetRegValueInCurrentUser(RegHelper.MONITOR_OPTIONS, "LogNumber", (object)_noOfLogs.Value.ToString());
            _noOfLogs.Value = Convert.ToInt32(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "LogNumber"));
            _numLogs = Convert.ToInt32(_noOfLogs.Value);
            if (_numTime.Enabled)
            {
                RegHelper.SetRegValueInCurrentUser(RegHelper.MONITOR_OPTIONS, "Interval", (object)_numTime.Value.ToString());
                _numTime.Value = Convert.ToInt32(RegHelper.GetRegValueFromCurrentUser(RegHelper.MONITOR_OPTIONS, "Interval"));
                _timeInterval = Convert.ToInt16(_numTime.Value);
            }
            else
            {
                _numTime.Value = _timeInterval;
            }
            if (_timeInterval == 0)
            {
                _timeInterval = 30;
            }

        }

        private void _btnBrowse_Click(object sender, System.EventArgs e)
        {
            if (_openFolderDlg != null && _openFolderDlg.ShowDialog() == DialogResult.OK)
            {
                _txtFile.Text = _openFolderDlg.SelectedPath;
            }
        }

        private void lblBottom_Click(object sender, System.EventArgs e)
        {

        }

        private void label1_Click(object sender, System.EventArgs e)
        {

        }

        private void _loggingEnabled_CheckedChanged(object sender, System.EventArgs e)
        {
            if (!_loggingEnabled.Checked)
            {
                _lblPath.Enabled = false;
                _txtFile.Enabled = false;
                _btnBrowse.Enabled = false;
            }
            else
            {
                _lblPath.Enabled = true;
                _txtFile.Enabled = true;
                _btnBrowse.Enabled = true;
            }
            try
            {
                RegHelper.SetRegValueInCurrentUser(RegHelper.MONITOR_OPTIONS, "Enabled", (object)_loggingEnabled.Checked.ToString());
            }
            catch { }


        }

    }
}
