/*
 * Dialog that shows the details of one event viewer entry: Initialize copies the event's date,
 * source, time, type, ID, machine and message into the labels laid out by InitializeComponent, and
 * OK hides the form.
 */
using System;
using System.Windows.Forms;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Controller;

namespace Alachisoft.NCMonitor.Components.View.Dialogs
{
    public partial class EventDialog : Form
    {
        public EventDialog()
        {
            InitializeComponent();
        }

        public void Initialize(EventViewerEvent eventViewerEvent)
        {
            _lblDateValue.Text = eventViewerEvent.TimeGenerated.Date.ToShortDateString();
            _lblSourceValue.Text = eventViewerEvent.Source;
            // TimeOfDay is a TimeSpan, so a time of 14:05:09.5 shows as 14:05:09.5000000.
            _lblTimeValue.Text = eventViewerEvent.TimeGenerated.TimeOfDay.ToString();

            // Types outside these five cases leave the label's earlier text, initially the <Type>
            // placeholder.
            switch (eventViewerEvent.EventType)
            {
                case System.Diagnostics.EventLogEntryType.Information:
                    _lblTypeValue.Text = "Information";
                    break;
                case System.Diagnostics.EventLogEntryType.Warning:
                    _lblTypeValue.Text = "Warning";
                    break;
                case System.Diagnostics.EventLogEntryType.Error:
                    _lblTypeValue.Text = "Error";
                    break;

                case System.Diagnostics.EventLogEntryType.FailureAudit:
                    _lblTypeValue.Text = "Failure Audit";
                    break;
                case System.Diagnostics.EventLogEntryType.SuccessAudit:
                    _lblTypeValue.Text = "Success Audit";
                    break;
            }

            _lblEventIDValue.Text = eventViewerEvent.InstanceID.ToString();
            _lblComputerValue.Text = eventViewerEvent.Machine;
            _richTextBoxMessage.Text = eventViewerEvent.Message;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            // Hides instead of closing, so the instance can be shown again after another
            // Initialize call.
            Hide();
        }
    }
}
