/*
 * Wizard page where the user pastes an authorization code to finish a manual activation or an
 * evaluation extension. InitializePage clears old messages, sets the last-page control status and
 * picks its wording from the EvalExtension flag set on an earlier page. Pressing the button runs
 * ExtractWizardEntries on the shared WizardEntries instance. That method validates the code,
 * passes it with the stored ActivationData to the second manual activation step, and logs into the
 * read-only message box. On success it raises the final control status and disables the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Activate;
using Alachisoft.NCache.Common.Licensing;
using NActivateWizard.Logger;
using NActivateWizard.Model;
using NActivateWizard.NetCore.Model;
using NActivateWizard.wizard;

namespace NActivateWizard.Pages.Activation
{
    public class ProceedWithActivation : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label DescriptionLabel;
        private RichTextBox ManualActivationCodeRichTextBox;
        private Label TitleLabel;
        private Button ActivateLicenseButton;
        private Label LineLabel;
        private RichTextBox ActivationMessageRichTextBox;

        public ProceedWithActivation()
        {
            InitializeComponent();
            ManualActivationCodeRichTextBox.EnableContextMenu();
        }

        public override void InitializePage(WizardEntries wizardEntry)
        {
            ActivationMessageRichTextBox.ResetText();
            // Marks this page as the wizard's last page for its controls; only a successful
            // activation in ExtractWizardEntries moves the status on to FINAL_STATUS.
            _controlsStatus = WizardControlsStatus.LAST_PAGE_STATUS;
            if (wizardEntry.LicenseProperties.Product.EvalExtension)
            {
                TitleLabel.Text = "Extend Evaluation with Authorization Code";
                ActivateLicenseButton.Text = "Extend Evaluation";
                DescriptionLabel.Text =
               "Please enter the Evaluation Extention Authorization Code that you've obtained from NCache License Portal.";
            }
            else
            {
                TitleLabel.Text = "Activate NCache with Authorization Code";
                ActivateLicenseButton.Text = "Activate License";
                DescriptionLabel.Text =
                "Please enter the Activation Authorization Code that you've obtained from NCache License Portal.";
            }
           

        }

        public override bool Validate()
        {
            var validationResult = false;
            // Only emptiness is checked here; the code's content is left to the activation step.
            if (!string.IsNullOrEmpty(ManualActivationCodeRichTextBox.Text))
                validationResult = true;

            
            return validationResult;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // Clears messages from any earlier attempt so the box shows only this run's log.
            ActivationMessageRichTextBox.ResetText();
            WizardLogger logger = new WizardLogger(ActivationMessageRichTextBox);
            // Validation is repeated here because the button handler calls this method directly
            // rather than going through Validate first.
            if (!Validate()) {
                if (wizardEntry.LicenseProperties.Product.EvalExtension)
                {
                    logger.LogError("Please paste the Evaluation Extension Authorization Code that you've obtained from NCache License Portal");
                }
                else
                {
                    logger.LogError("Please paste the Activation Authorization Code that you've obtained from NCache License Portal");
                }

                return;
            }

            Alachisoft.NCache.Activate.Activation activation = new Alachisoft.NCache.Activate.Activation(logger);
            // Passes the pasted code together with the ActivationData stored in the wizard
            // entries; the Activation object reports progress and errors through the logger into
            // the message box.
            bool Result = activation.ManualActivateStep2(ManualActivationCodeRichTextBox.Text, wizardEntry.ActivationData);
            if (Result)
            {
                InvokeControlStatusEvent(WizardControlsStatus.FINAL_STATUS);
                // After success the button is disabled so the same code cannot be submitted again;
                // after a failure it stays enabled for another try.
                ActivateLicenseButton.Enabled = false;
            }
        }

        private void ActivateLicenseButton_Click(object sender, EventArgs e)
        {
            // Uses the shared WizardEntries instance, so this works on the same data the earlier
            // pages filled in.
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
            this.DescriptionLabel = new Label();
            this.ManualActivationCodeRichTextBox = new RichTextBox();
            this.TitleLabel = new Label();
            this.ActivateLicenseButton = new Button();
            this.LineLabel = new Label();
            this.ActivationMessageRichTextBox = new RichTextBox();
            this.SuspendLayout();
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(11, 35);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(281, 29);
            this.DescriptionLabel.TabIndex = 0;
            this.DescriptionLabel.Text = "Please enter the Activation Authorization Code that you've obtained from NCache License Portal.";
            // 
            // ManualActivationCodeRichTextBox
            // 
            this.ManualActivationCodeRichTextBox.Location = new Point(15, 67);
            this.ManualActivationCodeRichTextBox.Name = "ManualActivationCodeRichTextBox";
            this.ManualActivationCodeRichTextBox.Size = new Size(288, 74);
            this.ManualActivationCodeRichTextBox.TabIndex = 1;
            this.ManualActivationCodeRichTextBox.Text = "";
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(11, 16);
            this.TitleLabel.Margin = new Padding(4, 0, 4, 0);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new Size(230, 13);
            this.TitleLabel.TabIndex = 2;
            this.TitleLabel.Text = "Generate Activation Request Code URL ";
            // 
            // ActivateLicenseButton
            // 
            this.ActivateLicenseButton.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.ActivateLicenseButton.Location = new Point(171, 149);
            this.ActivateLicenseButton.Name = "ActivateLicenseButton";
            this.ActivateLicenseButton.Size = new Size(129, 23);
            this.ActivateLicenseButton.TabIndex = 5;
            this.ActivateLicenseButton.Text = "Activate License";
            this.ActivateLicenseButton.UseVisualStyleBackColor = true;
            this.ActivateLicenseButton.Click += new EventHandler(this.ActivateLicenseButton_Click);
            // 
            // LineLabel
            // 
            this.LineLabel.AutoSize = true;
            this.LineLabel.Location = new Point(12, 149);
            this.LineLabel.Name = "LineLabel";
            this.LineLabel.Size = new Size(157, 13);
            this.LineLabel.TabIndex = 4;
            this.LineLabel.Text = "_________________________";
            // 
            // ActivationMessageRichTextBox
            // 
            this.ActivationMessageRichTextBox.Location = new Point(11, 178);
            this.ActivationMessageRichTextBox.Name = "ActivationMessageRichTextBox";
            this.ActivationMessageRichTextBox.ReadOnly = true;
            this.ActivationMessageRichTextBox.Size = new Size(291, 129);
            this.ActivationMessageRichTextBox.TabIndex = 6;
            this.ActivationMessageRichTextBox.Text = "";
            // 
            // ProceedWithActivation
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ActivationMessageRichTextBox);
            this.Controls.Add(this.ActivateLicenseButton);
            this.Controls.Add(this.LineLabel);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.ManualActivationCodeRichTextBox);
            this.Controls.Add(this.DescriptionLabel);
            this.Name = "ProceedWithActivation";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
