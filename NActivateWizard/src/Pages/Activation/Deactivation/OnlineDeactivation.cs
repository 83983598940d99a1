/*
 * Runs the final step of online deactivation. The button click calls ExtractWizardEntries with the
 * shared WizardEntries.Instance. That method passes the ActivationData, which DeactivationCodePage
 * filled and flagged, to the licensing library's Deactivate. A WizardLogger writes the library's
 * messages into the read-only box. Success raises FINAL_STATUS and disables the button.
 * InitializePage clears the box and re-enables the button on each visit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NActivateWizard.Logger;
using NActivateWizard.Model;
using NActivateWizard.NetCore.Model;

namespace NActivateWizard.Pages.Activation.Deactivation
{
    /// <summary>
    /// Last page of online deactivation: asks the licensing service to release the license of this
    /// machine and shows the outcome.
    /// </summary>
    public class OnlineDeactivation : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private Button DeactivateButton;
        private RichTextBox DeactivationMessageRichTextBox;

        public OnlineDeactivation()
        {
            InitializeComponent();
        }

        public override void InitializePage(WizardEntries wizardEntry)
        {
            // Clearing here and again on each click keeps only the latest attempt's messages in
            // view.
            DeactivationMessageRichTextBox.ResetText();
            DeactivateButton.Enabled = true;
            _controlsStatus = WizardControlsStatus.LAST_PAGE_STATUS;
        }

        /// <summary>
        /// Reached from the button click; only a successful deactivation ends the wizard.
        /// </summary>
        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            DeactivationMessageRichTextBox.ResetText();
            // The finally block puts the cursor back even if Deactivate throws. Exceptions are not
            // caught here.
            Cursor = Cursors.WaitCursor;
            try
            {
                Alachisoft.NCache.Activate.Activation activation = new Alachisoft.NCache.Activate.Activation(new WizardLogger(DeactivationMessageRichTextBox));
                // On false, the button stays enabled so the user can retry after reading the
                // logged messages.
                if (activation.Deactivate(wizardEntry.ActivationData))
                {
                    InvokeControlStatusEvent(WizardControlsStatus.FINAL_STATUS);
                    // Disabled so the same deactivation cannot be sent twice. InitializePage
                    // enables it again if the page is shown anew.
                    DeactivateButton.Enabled = false;
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void DeactivateButton_Click(object sender, EventArgs e)
        {
            ExtractWizardEntries(WizardEntries.Instance);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.TitleLabel = new Label();
            this.DescriptionLabel = new Label();
            this.DeactivateButton = new Button();
            this.DeactivationMessageRichTextBox = new RichTextBox();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(11, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Deactivate Online";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(11, 40);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(291, 44);
            this.DescriptionLabel.TabIndex = 1;
            this.DescriptionLabel.Text = "Click Deactivate to release the license of this machine with the licensing service. An Internet connection is required.";
            // 
            // DeactivateButton
            // 
            this.DeactivateButton.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.DeactivateButton.Location = new Point(171, 90);
            this.DeactivateButton.Name = "DeactivateButton";
            this.DeactivateButton.Size = new Size(129, 23);
            this.DeactivateButton.TabIndex = 2;
            this.DeactivateButton.Text = "Deactivate";
            this.DeactivateButton.UseVisualStyleBackColor = true;
            this.DeactivateButton.Click += new EventHandler(this.DeactivateButton_Click);
            // 
            // DeactivationMessageRichTextBox
            // 
            this.DeactivationMessageRichTextBox.Location = new Point(11, 122);
            this.DeactivationMessageRichTextBox.Name = "DeactivationMessageRichTextBox";
            this.DeactivationMessageRichTextBox.ReadOnly = true;
            this.DeactivationMessageRichTextBox.Size = new Size(291, 185);
            this.DeactivationMessageRichTextBox.TabIndex = 3;
            this.DeactivationMessageRichTextBox.Text = "";
            // 
            // OnlineDeactivation
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.DeactivationMessageRichTextBox);
            this.Controls.Add(this.DeactivateButton);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "OnlineDeactivation";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
