/*
 * Runs the final step of the online path. A click either extends the evaluation or activates or
 * reactivates the key through the licensing library, and writes the results into a read-only box
 * through a WizardLogger. InitializePage resets that box and the button on each visit and picks
 * its wording from the EvalExtension flag, which ExtendEvaluationPage sets. The button click calls
 * ExtractWizardEntries with the shared WizardEntries.Instance. On a successful activation it
 * raises FINAL_STATUS and disables the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.NActivateCommon;
using NActivateWizard.Logger;
using NActivateWizard.Model;
using NActivateWizard.Model.Enum;
using NActivateWizard.NetCore.Model;

namespace NActivateWizard.Pages.Activation
{
    /// <summary>
    /// Last page of the online path: activates (or reactivates) the key with the licensing service,
    /// or extends the evaluation with the extension key, and shows the outcome.
    /// </summary>
    public class ActivatenowPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private Button ActivateButton;
        private RichTextBox ActivationMessageRichTextBox;

        public ActivatenowPage()
        {
            InitializeComponent();
        }

        public override void InitializePage(WizardEntries wizardEntry)
        {
            // Reset on every visit, so returning to the page gives an empty message box and a
            // working button, even after an earlier success disabled it.
            ActivationMessageRichTextBox.ResetText();
            ActivateButton.Enabled = true;
            _controlsStatus = WizardControlsStatus.LAST_PAGE_STATUS;
            // The same button and labels serve both jobs, and the flag set on the extension page
            // decides which wording is shown.
            if (wizardEntry.LicenseProperties.Product.EvalExtension)
            {
                TitleLabel.Text = "Extend Evaluation";
                ActivateButton.Text = "Extend Evaluation";
                DescriptionLabel.Text = "Click Extend Evaluation to extend the evaluation period with the given extension key.";
            }
            else
            {
                TitleLabel.Text = "Activate Online";
                ActivateButton.Text = "Activate Now";
                DescriptionLabel.Text = "Click Activate Now to send the license information to the licensing service. An Internet connection is required.";
            }
        }

        /// <summary>
        /// Reached from the button click. The outcome is written to the message box; only a
        /// successful activation ends the wizard.
        /// </summary>
        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            ActivationMessageRichTextBox.ResetText();
            // The extension result and every message from the Activation object both land in the
            // rich text box through this logger.
            WizardLogger logger = new WizardLogger(ActivationMessageRichTextBox);
            // The finally block restores the cursor whether the call returns, returns early or
            // throws. Exceptions are not caught here.
            Cursor = Cursors.WaitCursor;
            try
            {
                if (wizardEntry.LicenseProperties.Product.EvalExtension)
                {
                    // Returning skips the status change, so after an extension the button stays
                    // enabled and the wizard does not move to its final state.
                    logger.LogInformation(Common.ExtendNCacheEvaluation(wizardEntry.LicenseProperties.UserInfo.LicenseKey));
                    return;
                }

                // Recomputed on every click from the first page's choice, so it matches the
                // current path before Activate runs.
                wizardEntry.LicenseProperties.Product.Reactivation = wizardEntry.ActivateYourCopyChoice == ActivationType.Reactivate;
                Alachisoft.NCache.Activate.Activation activation = new Alachisoft.NCache.Activate.Activation(logger);
                string errorCode;
                // When Activate returns false, the logger's messages are all the user gets, and
                // the button stays enabled for another try.
                if (activation.Activate(wizardEntry.ActivationData, out errorCode))
                {
                    InvokeControlStatusEvent(WizardControlsStatus.FINAL_STATUS);
                    ActivateButton.Enabled = false;
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void ActivateButton_Click(object sender, EventArgs e)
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
            this.ActivateButton = new Button();
            this.ActivationMessageRichTextBox = new RichTextBox();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(11, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Activate Online";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(11, 40);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(291, 44);
            this.DescriptionLabel.TabIndex = 1;
            // 
            // ActivateButton
            // 
            this.ActivateButton.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.ActivateButton.Location = new Point(171, 90);
            this.ActivateButton.Name = "ActivateButton";
            this.ActivateButton.Size = new Size(129, 23);
            this.ActivateButton.TabIndex = 2;
            this.ActivateButton.Text = "Activate Now";
            this.ActivateButton.UseVisualStyleBackColor = true;
            this.ActivateButton.Click += new EventHandler(this.ActivateButton_Click);
            // 
            // ActivationMessageRichTextBox
            // 
            this.ActivationMessageRichTextBox.Location = new Point(11, 122);
            this.ActivationMessageRichTextBox.Name = "ActivationMessageRichTextBox";
            this.ActivationMessageRichTextBox.ReadOnly = true;
            this.ActivationMessageRichTextBox.Size = new Size(291, 185);
            this.ActivationMessageRichTextBox.TabIndex = 3;
            this.ActivationMessageRichTextBox.Text = "";
            // 
            // ActivatenowPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ActivationMessageRichTextBox);
            this.Controls.Add(this.ActivateButton);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "ActivatenowPage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
