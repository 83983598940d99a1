/*
 * A wizard page for the offline path. On entry it asks the activation code for a request URL,
 * shows it read-only with a Copy button, and reports any failure in a message box through a
 * WizardLogger. Validate lets the wizard move on only while a URL is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NActivateWizard.Logger;
using NActivateWizard.Model;
using NActivateWizard.Model.Enum;
using NActivateWizard.NetCore.Model;

namespace NActivateWizard.NetCore.Pages.Activation.ManualActivation
{
    /// <summary>
    /// Offline path: makes the activation request code URL for the entered license details, for the user to carry to a computer with Internet access.
    /// </summary>
    public class CopyTheContent : NActivateWizard.Pages.WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private RichTextBox RequestUrlRichTextBox;
        private Button CopyButton;
        private RichTextBox MessageRichTextBox;

        public CopyTheContent()
        {
            InitializeComponent();
        }

        public override void InitializePage(WizardEntries wizardEntry)
        {
            // Both boxes are cleared first, so a failed retry shows no stale URL and no earlier
            // messages.
            RequestUrlRichTextBox.ResetText();
            MessageRichTextBox.ResetText();
            WizardLogger logger = new WizardLogger(MessageRichTextBox);
            Alachisoft.NCache.Activate.Activation activation = new Alachisoft.NCache.Activate.Activation(logger);
            try
            {
                // Each visit makes a new request and saves it, so the latest URL shown is the one
                // whose authorization code the next page accepts.
                wizardEntry.LicenseProperties.Product.Reactivation = wizardEntry.ActivateYourCopyChoice == ActivationType.Reactivate;
                RequestUrlRichTextBox.Text = activation.ManualActivateStep1(wizardEntry.ActivationData);
                _controlsStatus = WizardControlsStatus.DEFAULT_STATUS;
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
                // On failure the page enables Back and Cancel but not Next, so the user cannot go
                // on without a URL.
                _controlsStatus = WizardControlsStatus.LAST_PAGE_STATUS;
            }
            // Copy is offered only when a URL came back. After an exception the box stays empty
            // from the reset above.
            CopyButton.Enabled = RequestUrlRichTextBox.TextLength > 0;
        }

        public override bool Validate()
        {
            // This uses the same test as the Copy button: an empty box means no request was made,
            // so Next is refused.
            return RequestUrlRichTextBox.TextLength > 0;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(RequestUrlRichTextBox.Text);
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
            this.RequestUrlRichTextBox = new RichTextBox();
            this.CopyButton = new Button();
            this.MessageRichTextBox = new RichTextBox();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(11, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Activation Request Code URL";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(11, 38);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(291, 56);
            this.DescriptionLabel.TabIndex = 1;
            this.DescriptionLabel.Text = "Copy this URL and open it on a computer with Internet access to obtain the Authorization Code, then click Next to enter it here.";
            // 
            // RequestUrlRichTextBox
            // 
            this.RequestUrlRichTextBox.Location = new Point(11, 97);
            this.RequestUrlRichTextBox.Name = "RequestUrlRichTextBox";
            this.RequestUrlRichTextBox.ReadOnly = true;
            this.RequestUrlRichTextBox.Size = new Size(291, 100);
            this.RequestUrlRichTextBox.TabIndex = 2;
            this.RequestUrlRichTextBox.Text = "";
            // 
            // CopyButton
            // 
            this.CopyButton.Location = new Point(227, 203);
            this.CopyButton.Name = "CopyButton";
            this.CopyButton.Size = new Size(75, 23);
            this.CopyButton.TabIndex = 3;
            this.CopyButton.Text = "Copy";
            this.CopyButton.UseVisualStyleBackColor = true;
            this.CopyButton.Click += new EventHandler(this.CopyButton_Click);
            // 
            // MessageRichTextBox
            // 
            this.MessageRichTextBox.Location = new Point(11, 232);
            this.MessageRichTextBox.Name = "MessageRichTextBox";
            this.MessageRichTextBox.ReadOnly = true;
            this.MessageRichTextBox.Size = new Size(291, 75);
            this.MessageRichTextBox.TabIndex = 4;
            this.MessageRichTextBox.Text = "";
            // 
            // CopyTheContent
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.MessageRichTextBox);
            this.Controls.Add(this.CopyButton);
            this.Controls.Add(this.RequestUrlRichTextBox);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "CopyTheContent";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
