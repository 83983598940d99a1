/*
 * Collects the license key that starts deactivation. Validate rejects an empty box and any text
 * whose length differs from Common.LICENSE_KEY_LENGTH. ExtractWizardEntries stores the key as both
 * the license key and the deactivate code, and marks ActivationData as a deactivation for the
 * later pages.
 */
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.NActivateCommon;
using NActivateWizard.Model;

namespace NActivateWizard.Pages.Activation
{
    /// <summary>
    /// First page of deactivation: takes the license key to deactivate.
    /// </summary>
    public class DeactivationCodePage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private Label KeyLabel;
        private TextBox KeyTextBox;

        public DeactivationCodePage()
        {
            InitializeComponent();
        }

        public override bool Validate()
        {
            // The empty check comes first, so an empty box gets its own message instead of the
            // generic invalid-key one.
            if (string.IsNullOrEmpty(KeyTextBox.Text))
            {
                UIShell.ErrorBox(this, Common.EMPTY_KEY_ERROR);
                return false;
            }
            // TextLength counts every character, including spaces. The text is not trimmed, so a
            // pasted key with a trailing space is one character too long and is rejected.
            if (KeyTextBox.TextLength != Common.LICENSE_KEY_LENGTH)
            {
                UIShell.ErrorBox(this, "Invalid license key.");
                return false;
            }
            return true;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // The key also serves as the deactivation code, as on the command line.
            wizardEntry.LicenseProperties.UserInfo.LicenseKey = KeyTextBox.Text;
            wizardEntry.LicenseProperties.UserInfo.DeactivateCode = KeyTextBox.Text;
            // This flag travels in the shared ActivationData and marks the request as a
            // deactivation for the pages that send it.
            wizardEntry.ActivationData.IsDeactivation = true;
        }

        public override void AdjustFocus()
        {
            base.AdjustFocus();
            // Focus moves to the key box after the base adjustment, so the user can type at once.
            KeyTextBox.Focus();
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
            this.KeyLabel = new Label();
            this.KeyTextBox = new TextBox();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(15, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Deactivate License";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(27, 39);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(279, 44);
            this.DescriptionLabel.TabIndex = 1;
            this.DescriptionLabel.Text = "Please specify the license key this machine was activated with. The license is released so that it can be activated on another machine.";
            // 
            // KeyLabel
            // 
            this.KeyLabel.AutoSize = true;
            this.KeyLabel.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            this.KeyLabel.Location = new Point(27, 91);
            this.KeyLabel.Name = "KeyLabel";
            this.KeyLabel.TabIndex = 2;
            this.KeyLabel.Text = "License Key:";
            // 
            // KeyTextBox
            // 
            this.KeyTextBox.Location = new Point(63, 108);
            this.KeyTextBox.Name = "KeyTextBox";
            this.KeyTextBox.Size = new Size(235, 20);
            this.KeyTextBox.TabIndex = 3;
            // 
            // DeactivationCodePage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.KeyTextBox);
            this.Controls.Add(this.KeyLabel);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "DeactivationCodePage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
