/*
 * Wizard page that collects a license key, a deployment environment name and an optional client
 * licence count, checks them, and writes them into the shared wizard entries. Validate shows only
 * the first failing check in an error box. ExtractWizardEntries then copies the text boxes into
 * LicenseProperties: the key goes into UserInfo, and a new DeploymentInfo carries the environment
 * name and client count. The constructor calls RegUtil.LoadRegistry right after the controls are
 * built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Licensing.RegistryUtil;
using NActivateWizard.Model;
using NActivateWizard.Util;
using Alachisoft.NCache.Licensing.DOM;

namespace NActivateWizard.Pages.Activation
{
    public class LicenseKeysPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private Label DescriptionLabel;
        private Label KeyLabel;
        private TextBox KeyTextBox;
        private Label ServerActivatedLabel;
        private Label EnvironmentLabel;
        private Label ClientLicensesLabel;
        private TextBox EnvironmentTextBox;
        private TextBox ClientLicensesTextBox;
        private Label PageTitleLabel;
        private Label ServerActivateError_label;

        public LicenseKeysPage()
        {
            InitializeComponent();
            RegUtil.LoadRegistry();
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so each call shows at
        /// most one error box. Only the key and environment boxes are checked; the client count box
        /// is not. Returns true only when all four checks pass.
        /// </summary>
        public override bool Validate()
        {
            var validationResult = false;
            if (string.IsNullOrEmpty(KeyTextBox.Text))
            {
                UIShell.ErrorBox(this, Alachisoft.NCache.NActivateCommon.Common.EMPTY_KEY_ERROR);
            }
            else if (KeyTextBox.TextLength != 24)
            {
                // Reached when the key is non-empty but its length is anything other than exactly
                // 24 characters, such as 23 or 25.
                UIShell.ErrorBox(this, Alachisoft.NCache.NActivateCommon.Common.INVALID_KEY_ERROR);
            }
            else if (string.IsNullOrEmpty(EnvironmentTextBox.Text))
            {
                UIShell.ErrorBox(this, Alachisoft.NCache.NActivateCommon.Common.EMPTY_ENVIRONMENT_ERROR);
            }
            else if (!Alachisoft.NCache.NActivateCommon.Common.IsValidEnvironmentName(EnvironmentTextBox.Text))
            {
                UIShell.ErrorBox(this, Alachisoft.NCache.NActivateCommon.Common.INVALID_ENVIRONMENT_ERROR);
            }
            else
            {
                validationResult = true;
            }
            return validationResult;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            wizardEntry.LicenseProperties.UserInfo.LicenseKey = KeyTextBox.Text;
            // Marks this as a full activation, not an evaluation extension; the activation page
            // reads this flag to choose its title, button text and messages.
            wizardEntry.LicenseProperties.Product.EvalExtension = false;
            DeploymentInfo deploymentInfo = new DeploymentInfo();
            deploymentInfo.Name = EnvironmentTextBox.Text;
            // An empty box maps to -1, which marks that no client count was entered; for example
            // "" gives -1 and "8" gives 8.
            int licences = ClientLicensesTextBox.Text == String.Empty ? -1 : Convert.ToInt32(ClientLicensesTextBox.Text);
            deploymentInfo.ClientCpus = licences;
            // A new DeploymentInfo is assigned on each call, so a second extraction replaces the
            // earlier environment and count instead of merging with them.
            wizardEntry.LicenseProperties.DeploymentInfo = deploymentInfo;
        }

        public override void AdjustFocus()
        {
            base.AdjustFocus();
            // Each time focus is adjusted, the red client-licence notice is shown and the caret
            // moves to the count box, after the base class has done its own focus handling.
            ServerActivateError_label.Visible = true;
            ClientLicensesTextBox.Focus();
        }

        bool isCloudActivationKey = false;
               
        /// <summary>
        /// Filters keystrokes in the count box: control keys such as backspace, digits and '.' pass
        /// through, and any other character is dropped by setting Handled.
        /// </summary>
        private void ClientLicensesTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // allows 0-9, backspace, and decimal
            if (!char.IsControl(e.KeyChar)
                && !char.IsDigit(e.KeyChar)
                && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }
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
            this.ServerActivatedLabel = new Label();
            this.EnvironmentLabel = new Label();
            this.ClientLicensesLabel = new Label();
            this.EnvironmentTextBox = new TextBox();
            this.ClientLicensesTextBox = new TextBox();
            this.PageTitleLabel = new Label();
            this.ServerActivateError_label = new Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(35, 44);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new Size(120, 13);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "License Information";
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Font = new Font("Tahoma", 8.25F);
            this.DescriptionLabel.Location = new Point(27, 39);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new Size(279, 31);
            this.DescriptionLabel.TabIndex = 0;
            this.DescriptionLabel.Text = "Please specify a license key here. You get this key upon purchasing NCache.";
            // 
            // KeyLabel
            // 
            this.KeyLabel.AutoSize = true;
            this.KeyLabel.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            this.KeyLabel.Location = new Point(27, 81);
            this.KeyLabel.Name = "KeyLabel";
            this.KeyLabel.Size = new Size(76, 13);
            this.KeyLabel.TabIndex = 1;
            this.KeyLabel.Text = "License Key:";
            // 
            // KeyTextBox
            // 
            this.KeyTextBox.Location = new Point(63, 98);
            this.KeyTextBox.Name = "KeyTextBox";
            this.KeyTextBox.Size = new Size(235, 20);
            this.KeyTextBox.TabIndex = 2;
            // 
            // ServerActivatedLabel
            // 
            this.ServerActivatedLabel.Font = new Font("Tahoma", 8.25F);
            this.ServerActivatedLabel.Location = new Point(27, 191);
            this.ServerActivatedLabel.Name = "ServerActivatedLabel";
            this.ServerActivatedLabel.Size = new Size(281, 44);
            this.ServerActivatedLabel.TabIndex = 3;
            this.ServerActivatedLabel.Text = "If you have Client-Server (Containerized) license key, please also specify the number of client licenses to be activated on this machine.";
            // 
            // EnvironmentLabel
            // 
            this.EnvironmentLabel.AutoSize = true;
            this.EnvironmentLabel.Font = new Font("Tahoma", 8F, FontStyle.Bold);
            this.EnvironmentLabel.Location = new Point(27, 133);
            this.EnvironmentLabel.Name = "EnvironmentLabel";
            this.EnvironmentLabel.Size = new Size(154, 13);
            this.EnvironmentLabel.TabIndex = 4;
            this.EnvironmentLabel.Text = "Deployment Environment:";
            // 
            // ClientLicensesLabel
            // 
            this.ClientLicensesLabel.AutoSize = true;
            this.ClientLicensesLabel.Font = new Font("Tahoma", 8.25F);
            this.ClientLicensesLabel.Location = new Point(27, 238);
            this.ClientLicensesLabel.Name = "ClientLicensesLabel";
            this.ClientLicensesLabel.Size = new Size(114, 13);
            this.ClientLicensesLabel.TabIndex = 5;
            this.ClientLicensesLabel.Text = "No. of Client Licenses:";
            // 
            // EnvironmentTextBox
            // 
            this.EnvironmentTextBox.Location = new Point(63, 148);
            this.EnvironmentTextBox.Name = "EnvironmentTextBox";
            this.EnvironmentTextBox.Size = new Size(235, 20);
            this.EnvironmentTextBox.TabIndex = 6;
            // 
            // ClientLicensesTextBox
            // 
            this.ClientLicensesTextBox.Location = new Point(147, 235);
            this.ClientLicensesTextBox.Name = "ClientLicensesTextBox";
            this.ClientLicensesTextBox.Size = new Size(78, 20);
            this.ClientLicensesTextBox.TabIndex = 7;
            this.ClientLicensesTextBox.KeyPress += new KeyPressEventHandler(this.ClientLicensesTextBox_KeyPress);
            // 
            // PageTitleLabel
            // 
            this.PageTitleLabel.AutoSize = true;
            this.PageTitleLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.PageTitleLabel.Location = new Point(15, 16);
            this.PageTitleLabel.Name = "PageTitleLabel";
            this.PageTitleLabel.Size = new Size(118, 13);
            this.PageTitleLabel.TabIndex = 8;
            this.PageTitleLabel.Text = "License Information";
            // 
            // ServerActivateError_label
            // 
            this.ServerActivateError_label.Font = new Font("Tahoma", 8.25F);
            this.ServerActivateError_label.ForeColor = Color.Red;
            this.ServerActivateError_label.Location = new Point(27, 271);
            this.ServerActivateError_label.Name = "ServerActivateError_label";
            this.ServerActivateError_label.Size = new Size(279, 44);
            this.ServerActivateError_label.TabIndex = 9;
            this.ServerActivateError_label.Text = "Error: The given key is Client-Server (Containerized) license key. Therefore, you must specify the number of client licenses that should be activated on this machine.";
            this.ServerActivateError_label.Visible = false;
            // 
            // LicenseKeysPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ServerActivateError_label);
            this.Controls.Add(this.PageTitleLabel);
            this.Controls.Add(this.ClientLicensesTextBox);
            this.Controls.Add(this.EnvironmentTextBox);
            this.Controls.Add(this.ClientLicensesLabel);
            this.Controls.Add(this.EnvironmentLabel);
            this.Controls.Add(this.ServerActivatedLabel);
            this.Controls.Add(this.KeyTextBox);
            this.Controls.Add(this.KeyLabel);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.TitleLabel);
            this.Name = "LicenseKeysPage";
            this.Size = new Size(312, 341);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
