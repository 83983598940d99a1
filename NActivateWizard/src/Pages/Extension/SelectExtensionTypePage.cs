/*
 * Shows two radio buttons, with online preselected, and maps the choice onto the shared
 * WizardEntries in ExtractWizardEntries. A checked first button gives ActivationModel.Online, and
 * anything else gives ActivationModel.Manual.
 */
using System.Drawing;
using System.Windows.Forms;
using NActivateWizard.Model;
using NActivateWizard.Model.Enum;

namespace NActivateWizard.Pages.Extension
{
    /// <summary>
    /// Lets the user extend the evaluation online or through a request code URL.
    /// </summary>
    public class SelectExtensionTypePage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private RadioButton FirstRadioButton;
        private Label FirstDescLabel;
        private RadioButton SecondRadioButton;
        private Label SecondDescLabel;

        public SelectExtensionTypePage()
        {
            InitializeComponent();
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            // Both buttons sit in the same container, so choosing one clears the other, and the
            // test only needs to check FirstRadioButton.
            wizardEntry.ActivationModel = FirstRadioButton.Checked ? ActivationModel.Online : ActivationModel.Manual;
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
            this.FirstRadioButton = new RadioButton();
            this.FirstDescLabel = new Label();
            this.SecondRadioButton = new RadioButton();
            this.SecondDescLabel = new Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(15, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Select an Extension Method";
            // 
            // FirstRadioButton
            // 
            this.FirstRadioButton.AutoSize = true;
            this.FirstRadioButton.Checked = true;
            this.FirstRadioButton.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.FirstRadioButton.Location = new Point(25, 50);
            this.FirstRadioButton.Name = "FirstRadioButton";
            this.FirstRadioButton.TabIndex = 1;
            this.FirstRadioButton.TabStop = true;
            this.FirstRadioButton.Text = "Online (Recommended)";
            this.FirstRadioButton.UseVisualStyleBackColor = true;
            // 
            // FirstDescLabel
            // 
            this.FirstDescLabel.Location = new Point(40, 72);
            this.FirstDescLabel.Name = "FirstDescLabel";
            this.FirstDescLabel.Size = new Size(262, 44);
            this.FirstDescLabel.TabIndex = 2;
            this.FirstDescLabel.Text = "The evaluation is extended on this computer with the extension key.";
            // 
            // SecondRadioButton
            // 
            this.SecondRadioButton.AutoSize = true;
            this.SecondRadioButton.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.SecondRadioButton.Location = new Point(25, 125);
            this.SecondRadioButton.Name = "SecondRadioButton";
            this.SecondRadioButton.TabIndex = 3;
            this.SecondRadioButton.Text = "Offline";
            this.SecondRadioButton.UseVisualStyleBackColor = true;
            // 
            // SecondDescLabel
            // 
            this.SecondDescLabel.Location = new Point(40, 147);
            this.SecondDescLabel.Name = "SecondDescLabel";
            this.SecondDescLabel.Size = new Size(262, 120);
            this.SecondDescLabel.TabIndex = 4;
            this.SecondDescLabel.Text = "This allows you to use a computer without an Internet connection: a request code URL made here is opened on another computer with Internet access, and the authorization code it gives is brought back here.";
            // 
            // SelectExtensionTypePage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.SecondDescLabel);
            this.Controls.Add(this.SecondRadioButton);
            this.Controls.Add(this.FirstDescLabel);
            this.Controls.Add(this.FirstRadioButton);
            this.Controls.Add(this.TitleLabel);
            this.Name = "SelectExtensionTypePage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
