/*
 * Presents a wizard page where the user picks one of four license actions and records that pick in
 * the shared wizard entries. The constructor reads the stored auth code from
 * WizardEntries.Instance and disables reactivation and deactivation when that key is empty, fails
 * verification or is an eval extension key. ExtractWizardEntries then maps the checked radio
 * button to an ActivationType and clears the EvalExtension flag set during construction.
 */
using Alachisoft.NCache.NActivateCommon;
using NActivateWizard.Model;
using NActivateWizard.Model.Enum;
using NActivateWizard.NetCore.Model;
using NActivateWizard.Util;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NActivateWizard.Pages
{
    public class ActivateYourCopyPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.RadioButton ActivateRadioButton;
        private System.Windows.Forms.Label ActivationDescLabel;
        private System.Windows.Forms.Button BuyNowButton;
        private System.Windows.Forms.RadioButton ExtendEvalRadioButton;
        private System.Windows.Forms.Label ExtendEvalLabel;
        private System.Windows.Forms.RadioButton ReactivateRadioButton;
        private System.Windows.Forms.Label ReactivateLabel;
        private System.Windows.Forms.RadioButton DeactivateRadioButton;
        private System.Windows.Forms.Label DeactivationLabel;

        public ActivateYourCopyPage()
        {
            InitializeComponent();

            _controlsStatus = WizardControlsStatus.INITIAL_STATUS;

            // This flag is set before the checks below and cleared again in ExtractWizardEntries,
            // so it only lasts while this page is open.
            if (Common.IsEvalExtensionKey(WizardEntries.Instance.LicenseProperties.UserInfo.AuthCode))
            {
                WizardEntries.Instance.LicenseProperties.Product.EvalExtension = true;
            }

            // Any VerifyResult other than its default value counts as an invalid key, and so does
            // an empty key. Either way only activation and extension stay available.
            if (String.IsNullOrEmpty(WizardEntries.Instance.LicenseProperties.UserInfo.AuthCode) 
                || Common.VerifyAuthKey(WizardEntries.Instance.LicenseProperties.UserInfo.AuthCode, WizardEntries.Instance.ActivationData) 
                    != default(VerifyResult))
            {
                //Without a valid key the wizard should not allow re/deactivation.
                this.ReactivateLabel.Enabled = false;
                this.ReactivateRadioButton.Enabled = false;
                this.DeactivateRadioButton.Enabled = false;
                this.DeactivationLabel.Enabled = false;
            }
            else if(Common.IsEvalExtensionKey(WizardEntries.Instance.LicenseProperties.UserInfo.AuthCode))
            {
                //while importing eval extension key wizard should not allow re and de activation
                this.ReactivateLabel.Enabled = false;
                this.ReactivateRadioButton.Enabled = false;
                this.DeactivateRadioButton.Enabled = false;
                this.DeactivationLabel.Enabled = false;
            }
        }

        /// <summary>
        /// Writes to the entries object passed in, not to WizardEntries.Instance read by the
        /// constructor. For example, with ReactivateRadioButton checked, ActivateYourCopyChoice
        /// becomes ActivationType.Reactivate.
        /// </summary>
        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // Activate is checked by default in the designer, so the fallback only matters if no
            // button is checked.
            ActivationType choice = ActivationType.Activate;

            // The buttons are tested in on-screen order, so the first checked one decides the
            // result.
            if (this.ActivateRadioButton.Checked)
            {
                choice = ActivationType.Activate;
            }
            else if (this.ExtendEvalRadioButton.Checked )
            {
                choice = ActivationType.Extend;
            }
            else if (this.ReactivateRadioButton.Checked)
            {
                choice = ActivationType.Reactivate;
            }
            else
            {
                // Reached whenever none of the first three buttons is checked, so a page with no
                // button checked also yields Deactivate.
                choice = ActivationType.Deactivate;
            }


            wizardEntry.ActivateYourCopyChoice = choice;
            // The flag is reset on every extraction, whatever the choice, so later pages do not
            // see the value set in the constructor.
            wizardEntry.LicenseProperties.Product.EvalExtension = false;
        }
        /// <summary>
        /// Only opens a fixed pricing page through WizardUtil.OpenBrowser and leaves the page state
        /// and the wizard entries unchanged.
        /// </summary>
        private void BuyNowButton_Click(object sender, EventArgs e)
        {
            WizardUtil.OpenBrowser("https://www.vendor.example/pricing/");
        }
        /// <summary>
        /// Disposes the designer container only on explicit disposal. InitializeComponent never
        /// assigns components, so the null check is what keeps the call from running on an empty
        /// field.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All four radio buttons share this control as parent, so WinForms treats them as one
        /// mutually exclusive group, with Activate preselected through its Checked property.
        /// </summary>
        private void InitializeComponent()
        {
            this.TitleLabel = new System.Windows.Forms.Label();
            this.ActivateRadioButton = new System.Windows.Forms.RadioButton();
            this.ActivationDescLabel = new System.Windows.Forms.Label();
            this.BuyNowButton = new System.Windows.Forms.Button();
            this.ExtendEvalRadioButton = new System.Windows.Forms.RadioButton();
            this.ExtendEvalLabel = new System.Windows.Forms.Label();
            this.ReactivateRadioButton = new System.Windows.Forms.RadioButton();
            this.ReactivateLabel = new System.Windows.Forms.Label();
            this.DeactivateRadioButton = new System.Windows.Forms.RadioButton();
            this.DeactivationLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.Location = new System.Drawing.Point(12, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(172, 13);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Activate your copy of NCache";
            // 
            // ActivateRadioButton
            // 
            this.ActivateRadioButton.AutoSize = true;
            this.ActivateRadioButton.Checked = true;
            this.ActivateRadioButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ActivateRadioButton.Location = new System.Drawing.Point(25, 50);
            this.ActivateRadioButton.Name = "ActivateRadioButton";
            this.ActivateRadioButton.Size = new System.Drawing.Size(172, 17);
            this.ActivateRadioButton.TabIndex = 1;
            this.ActivateRadioButton.TabStop = true;
            this.ActivateRadioButton.Text = "Activate with License Key.";
            this.ActivateRadioButton.UseVisualStyleBackColor = true;
            // 
            // ActivationDescLabel
            // 
            this.ActivationDescLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ActivationDescLabel.Location = new System.Drawing.Point(40, 70);
            this.ActivationDescLabel.Name = "ActivationDescLabel";
            this.ActivationDescLabel.Size = new System.Drawing.Size(249, 31);
            this.ActivationDescLabel.TabIndex = 2;
            this.ActivationDescLabel.Text = "You need a license key in order to activate NCache on this machine.";
            // 
            // BuyNowButton
            // 
            this.BuyNowButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BuyNowButton.Location = new System.Drawing.Point(218, 93);
            this.BuyNowButton.Name = "BuyNowButton";
            this.BuyNowButton.Size = new System.Drawing.Size(79, 23);
            this.BuyNowButton.TabIndex = 3;
            this.BuyNowButton.Text = "Buy Now";
            this.BuyNowButton.UseVisualStyleBackColor = true;
            this.BuyNowButton.Click += new System.EventHandler(this.BuyNowButton_Click);
            // 
            // ExtendEvalRadioButton
            // 
            this.ExtendEvalRadioButton.AutoSize = true;
            this.ExtendEvalRadioButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExtendEvalRadioButton.Location = new System.Drawing.Point(25, 125);
            this.ExtendEvalRadioButton.Name = "ExtendEvalRadioButton";
            this.ExtendEvalRadioButton.Size = new System.Drawing.Size(165, 17);
            this.ExtendEvalRadioButton.TabIndex = 4;
            this.ExtendEvalRadioButton.Text = "Extend Evaluation Period";
            this.ExtendEvalRadioButton.UseVisualStyleBackColor = true;
            // 
            // ExtendEvalLabel
            // 
            this.ExtendEvalLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ExtendEvalLabel.Location = new System.Drawing.Point(40, 145);
            this.ExtendEvalLabel.Name = "ExtendEvalLabel";
            this.ExtendEvalLabel.Size = new System.Drawing.Size(259, 44);
            this.ExtendEvalLabel.TabIndex = 5;
            this.ExtendEvalLabel.Text = "You need an extension key to extend evaluation of NCache on this machine." +
    "NCache Client machines don't require evaluation/extension.";
            // 
            // ReactivateRadioButton
            // 
            this.ReactivateRadioButton.AutoSize = true;
            this.ReactivateRadioButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ReactivateRadioButton.Location = new System.Drawing.Point(25, 196);
            this.ReactivateRadioButton.Name = "ReactivateRadioButton";
            this.ReactivateRadioButton.Size = new System.Drawing.Size(179, 17);
            this.ReactivateRadioButton.TabIndex = 6;
            this.ReactivateRadioButton.Text = "Reactivate NCache License.";
            this.ReactivateRadioButton.UseVisualStyleBackColor = true;
            // 
            // ReactivateLabel
            // 
            this.ReactivateLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ReactivateLabel.Location = new System.Drawing.Point(40, 216);
            this.ReactivateLabel.Name = "ReactivateLabel";
            this.ReactivateLabel.Size = new System.Drawing.Size(257, 34);
            this.ReactivateLabel.TabIndex = 7;
            this.ReactivateLabel.Text = "NCache license will be reactivated using your license key on this machine.";
            // 
            // DeactivateRadioButton
            // 
            this.DeactivateRadioButton.AutoSize = true;
            this.DeactivateRadioButton.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DeactivateRadioButton.Location = new System.Drawing.Point(25, 253);
            this.DeactivateRadioButton.Name = "DeactivateRadioButton";
            this.DeactivateRadioButton.Size = new System.Drawing.Size(179, 17);
            this.DeactivateRadioButton.TabIndex = 8;
            this.DeactivateRadioButton.Text = "Deactivate NCache License.";
            this.DeactivateRadioButton.UseVisualStyleBackColor = true;
            // 
            // DeactivationLabel
            // 
            this.DeactivationLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.DeactivationLabel.Location = new System.Drawing.Point(40, 273);
            this.DeactivationLabel.Name = "DeactivationLabel";
            this.DeactivationLabel.Size = new System.Drawing.Size(259, 28);
            this.DeactivationLabel.TabIndex = 9;
            this.DeactivationLabel.Text = "NCache license will be deactivated using your license key on this machine.";
            // 
            // ActivateYourCopyPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.DeactivationLabel);
            this.Controls.Add(this.DeactivateRadioButton);
            this.Controls.Add(this.ReactivateLabel);
            this.Controls.Add(this.ReactivateRadioButton);
            this.Controls.Add(this.ExtendEvalLabel);
            this.Controls.Add(this.ExtendEvalRadioButton);
            this.Controls.Add(this.BuyNowButton);
            this.Controls.Add(this.ActivationDescLabel);
            this.Controls.Add(this.ActivateRadioButton);
            this.Controls.Add(this.TitleLabel);
            this.Name = "ActivateYourCopyPage";
            this.Size = new System.Drawing.Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
