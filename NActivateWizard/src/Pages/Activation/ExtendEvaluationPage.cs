/*
 * Collects the evaluation extension key. Validate only rejects an empty box. ExtractWizardEntries
 * stores the trimmed key in the license key slot and sets the EvalExtension flag. ActivatenowPage
 * reads that flag to relabel itself and call the extension routine instead of activation.
 */
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.NActivateCommon;
using NActivateWizard.Model;

namespace NActivateWizard.Pages.Activation
{
    /// <summary>
    /// Takes the evaluation extension key for an online or offline extension.
    /// </summary>
    public class ExtendEvaluationPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private Label KeyLabel;
        private TextBox KeyTextBox;

        public ExtendEvaluationPage()
        {
            InitializeComponent();
        }

        public override bool Validate()
        {
            // Only an empty box is refused here. There is no length check like the one on the
            // deactivation page, so the key's form is left to the extension call made later.
            if (string.IsNullOrEmpty(KeyTextBox.Text))
            {
                UIShell.ErrorBox(this, Common.EMPTY_KEY_ERROR);
                return false;
            }
            return true;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // The extension key takes the license key's place, and the flag tells the later pages
            // that they extend the evaluation rather than activate.
            wizardEntry.LicenseProperties.UserInfo.LicenseKey = KeyTextBox.Text.Trim();
            wizardEntry.LicenseProperties.Product.EvalExtension = true;
        }

        public override void AdjustFocus()
        {
            base.AdjustFocus();
            // Focus moves to the key box after the base adjustment.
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
            this.TitleLabel.Text = "Extend Evaluation Period";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new Point(27, 39);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(279, 44);
            this.DescriptionLabel.TabIndex = 1;
            this.DescriptionLabel.Text = "Please specify the evaluation extension key here. The key itself is checked when the evaluation is extended.";
            // 
            // KeyLabel
            // 
            this.KeyLabel.AutoSize = true;
            this.KeyLabel.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            this.KeyLabel.Location = new Point(27, 91);
            this.KeyLabel.Name = "KeyLabel";
            this.KeyLabel.TabIndex = 2;
            this.KeyLabel.Text = "Extension Key:";
            // 
            // KeyTextBox
            // 
            this.KeyTextBox.Location = new Point(63, 108);
            this.KeyTextBox.Name = "KeyTextBox";
            this.KeyTextBox.Size = new Size(235, 20);
            this.KeyTextBox.TabIndex = 3;
            // 
            // ExtendEvaluationPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.KeyTextBox);
            this.Controls.Add(this.KeyLabel);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "ExtendEvaluationPage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
