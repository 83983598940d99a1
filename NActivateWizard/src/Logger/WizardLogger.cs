/*
 * Sends activation messages into a page's RichTextBox. Errors and information go through one
 * writer that appends a trimmed line in a chosen colour, and debug messages are dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Common.Licensing.Logging;

namespace NActivateWizard.Logger
{
    /// <summary>
    /// Shows what activation reports in a page's message box, errors in red.
    /// </summary>
    public class WizardLogger : ILogger
    {
        private readonly RichTextBox _messageBox;

        public WizardLogger(RichTextBox messageBox)
        {
            _messageBox = messageBox;
        }

        public void LogError(string message)
        {
            Write(message, Color.Red);
        }

        public void LogInformation(string message)
        {
            Write(message, _messageBox.ForeColor);
        }

        /// <summary>Debug output is not shown to the user.</summary>
        public void Debug(string message)
        {
        }

        private void Write(string message, Color color)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // Putting the caret at the end with an empty selection makes the colour set next apply
            // only to the text appended after it.
            _messageBox.SelectionStart = _messageBox.TextLength;
            _messageBox.SelectionLength = 0;
            _messageBox.SelectionColor = color;
            _messageBox.AppendText(message.Trim() + Environment.NewLine);
            // Setting the colour back keeps later text from taking on the red of an error.
            _messageBox.SelectionColor = _messageBox.ForeColor;
        }
    }
}
