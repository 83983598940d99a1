using System;

namespace Alachisoft.NCMonitor.Components.View.Dialogs
{
    public class ScheduleLogging : System.Windows.Forms.Form
    {
        private Alachisoft.NCMonitor.Components.View.Widget.ReportViewWidgetFormBase _reportViewWidget;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button _btnOK;
        private System.Windows.Forms.DateTimePicker _dtPickerEndTime;
        private System.Windows.Forms.DateTimePicker _dtPickerStartTime;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label _lblStartTime;
        private System.Windows.Forms.DateTimePicker _dtPickerEndDate;
        private System.Windows.Forms.DateTimePicker _dtPickerStartDate;
        private System.Windows.Forms.CheckBox _chkBoxFollowSchedule;
        private System.Windows.Forms.Button _btnCancel;

        public bool Scheduled
        {
            get { return _chkBoxFollowSchedule.Checked; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ScheduleLogging(Alachisoft.NCMonitor.Components.View.Widget.IWidget widget)
        {
            InitializeComponent();
            if (widget is Alachisoft.NCMonitor.Components.View.Widget.ReportViewWidgetFormBase)
            {
                _reportViewWidget = (Alachisoft.NCMonitor.Components.View.Widget.ReportViewWidgetFormBase)widget;
            }
        }

        private void _btnOK_Click(object sender, System.EventArgs e)
        {
            System.ComponentModel.DateTimeConverter converter = new System.ComponentModel.DateTimeConverter();

            DateTime startDateTime = (DateTime)converter.ConvertFromString(_dtPickerStartDate.Value.ToShortDateString() + " " + _dtPickerStartTime.Value.ToLongTimeString());
            DateTime endDateTime = (DateTime)converter.ConvertFromString(_dtPickerEndDate.Value.ToShortDateString() + " " + _dtPickerEndTime.Value.ToLongTimeString());


            if (startDateTime < DateTime.Now)
            {
                System.Windows.Forms.MessageBox.Show("Start date & time for logging must be greater than current date & time. Please specify a valid start date & time.", "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                this.DialogResult = System.Windows.Forms.DialogResult.None;

                return;
            }

            if (endDateTime <= startDateTime)
            {
                System.Windows.Forms.MessageBox.Show("End date & time for logging must be greater than start date & time. Please specify a valid end date & time.", "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                this.DialogResult = System.Windows.Forms.DialogResult.None;

                return;
            }
            if (_reportViewWidget != null)
            {
                if (_reportViewWidget.IsLoggingActive)
                {
                    System.Windows.Forms.MessageBox.Show("Logging is in progress, cannot change log settings. Please stop logging to change log schedule settings.", "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
                else
                {
                    _reportViewWidget.LogStartDateTime = startDateTime;
                    _reportViewWidget.LogEndDateTime = endDateTime;

                    if (_chkBoxFollowSchedule.Checked)
                    {
                        _reportViewWidget.StartFollowLogSchedule();
                    }
                    else
                    {
                        _reportViewWidget.StopFollowLogSchedule();
                    }
                }


            }
            this.Hide();


        }

        private void _btnCancel_Click(object sender, System.EventArgs e)
        {
            this.Hide();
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
            this._btnOK = new System.Windows.Forms.Button();
            this._dtPickerEndTime = new System.Windows.Forms.DateTimePicker();
            this._dtPickerStartTime = new System.Windows.Forms.DateTimePicker();
            this.label1 = new System.Windows.Forms.Label();
            this._lblStartTime = new System.Windows.Forms.Label();
            this._dtPickerStartDate = new System.Windows.Forms.DateTimePicker();
            this._dtPickerEndDate = new System.Windows.Forms.DateTimePicker();
            this._chkBoxFollowSchedule = new System.Windows.Forms.CheckBox();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _btnOK
            // 
            this._btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btnOK.Location = new System.Drawing.Point(150, 139);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.TabIndex = 1;
            this._btnOK.Text = "OK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // _dtPickerEndTime
            // 
            this._dtPickerEndTime.CustomFormat = "dd.MM.yyyy HH:mm:ss";
            this._dtPickerEndTime.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this._dtPickerEndTime.Location = new System.Drawing.Point(221, 91);
            this._dtPickerEndTime.Name = "_dtPickerEndTime";
            this._dtPickerEndTime.ShowUpDown = true;
            this._dtPickerEndTime.Size = new System.Drawing.Size(86, 20);
            this._dtPickerEndTime.TabIndex = 14;
            // 
            // _dtPickerStartTime
            // 
            this._dtPickerStartTime.CustomFormat = "dd.MM.yyyy - [ HH:mm:ss ]";
            this._dtPickerStartTime.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this._dtPickerStartTime.Location = new System.Drawing.Point(220, 60);
            this._dtPickerStartTime.Name = "_dtPickerStartTime";
            this._dtPickerStartTime.ShowUpDown = true;
            this._dtPickerStartTime.Size = new System.Drawing.Size(86, 20);
            this._dtPickerStartTime.TabIndex = 13;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(48, 94);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "StopTime :";
            // 
            // _lblStartTime
            // 
            this._lblStartTime.AutoSize = true;
            this._lblStartTime.Location = new System.Drawing.Point(45, 64);
            this._lblStartTime.Name = "_lblStartTime";
            this._lblStartTime.Size = new System.Drawing.Size(61, 13);
            this._lblStartTime.TabIndex = 12;
            this._lblStartTime.Text = "Start Time :";
            // 
            // _dtPickerStartDate
            // 
            this._dtPickerStartDate.CustomFormat = "dd.MM.yyyy - [ HH:mm:ss ]";
            this._dtPickerStartDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this._dtPickerStartDate.Location = new System.Drawing.Point(116, 60);
            this._dtPickerStartDate.Name = "_dtPickerStartDate";
            this._dtPickerStartDate.ShowUpDown = true;
            this._dtPickerStartDate.Size = new System.Drawing.Size(96, 20);
            this._dtPickerStartDate.TabIndex = 13;
            // 
            // _dtPickerEndDate
            // 
            this._dtPickerEndDate.CustomFormat = "dd.MM.yyyy HH:mm:ss";
            this._dtPickerEndDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this._dtPickerEndDate.Location = new System.Drawing.Point(116, 91);
            this._dtPickerEndDate.Name = "_dtPickerEndDate";
            this._dtPickerEndDate.ShowUpDown = true;
            this._dtPickerEndDate.Size = new System.Drawing.Size(96, 20);
            this._dtPickerEndDate.TabIndex = 14;
            // 
            // _chkBoxFollowSchedule
            // 
            this._chkBoxFollowSchedule.AutoSize = true;
            this._chkBoxFollowSchedule.Location = new System.Drawing.Point(31, 25);
            this._chkBoxFollowSchedule.Name = "_chkBoxFollowSchedule";
            this._chkBoxFollowSchedule.Size = new System.Drawing.Size(208, 17);
            this._chkBoxFollowSchedule.TabIndex = 15;
            this._chkBoxFollowSchedule.Text = "Log counters at the following schedule";
            this._chkBoxFollowSchedule.UseVisualStyleBackColor = true;
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btnCancel.Location = new System.Drawing.Point(231, 139);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.TabIndex = 1;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // ScheduleLogging
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(331, 178);
            this.ControlBox = false;
            this.Controls.Add(this._chkBoxFollowSchedule);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._dtPickerEndDate);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._dtPickerStartDate);
            this.Controls.Add(this._dtPickerEndTime);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._dtPickerStartTime);
            this.Controls.Add(this._lblStartTime);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ScheduleLogging";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Schedule Logging";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion


    }
}
