/*
 * Wizard page that shows a read-only summary of the local machine: operating system, process
 * architecture, core counts and memory. InitializePage replaces the designer placeholder texts
 * with live values each time it runs. ExtractWizardEntries writes nothing back to the wizard
 * entries.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NActivateWizard.Model;

namespace NActivateWizard.Pages.Activation
{
    public class LicensingPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label PageTitleLabel;
        private Label SystemInfoLabel;
        private Label NumOfProcessorLabel;
        private Label OperatingSystemLabel;
        private Label ServicePackLabel;
        private Label BitPlatformLabel;
        private Label ProcessorsLabel;

        public LicensingPage()
        {
            InitializeComponent();
        }

        public override void InitializePage(WizardEntries wizardEntry)
        {
            const string bitPlatformText = "{0} platform";
            const string processorsLabelText = "{0} cores, {1} logical processors \n{2} GB RAM";

            // Starts with the Windows version number and replaces it with plain "Linux" when
            // running on Linux; any other platform keeps the Windows text.
            OperatingSystemLabel.Text = "Windows: " + System.Environment.OSVersion.Version;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                OperatingSystemLabel.Text = "Linux";
            }

            // ProcessArchitecture is formatted by its enum name, so X64 gives "X64 platform".
            BitPlatformLabel.Text = string.Format(bitPlatformText, RuntimeInformation.ProcessArchitecture);

            // Fills in physical cores, logical cores and memory; for example 4, 8 and 16 give "4
            // cores, 8 logical processors", then a new line with "16 GB RAM".
            ProcessorsLabel.Text = string.Format(processorsLabelText, Alachisoft.NCache.Common.Licensing.MachineInfo.PhysicalCores, Alachisoft.NCache.Common.Licensing.MachineInfo.LogicalCores, Alachisoft.NCache.Common.Licensing.MachineInfo.Memory);
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
           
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
            this.PageTitleLabel = new Label();
            this.SystemInfoLabel = new Label();
            this.NumOfProcessorLabel = new Label();
            this.OperatingSystemLabel = new Label();
            this.ServicePackLabel = new Label();
            this.BitPlatformLabel = new Label();
            this.ProcessorsLabel = new Label();
            this.SuspendLayout();
            // 
            // PageTitleLabel
            // 
            this.PageTitleLabel.AutoSize = true;
            this.PageTitleLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point);
            this.PageTitleLabel.Location = new Point(19, 15);
            this.PageTitleLabel.Name = "PageTitleLabel";
            this.PageTitleLabel.Size = new Size(114, 13);
            this.PageTitleLabel.TabIndex = 0;
            this.PageTitleLabel.Text = "System Information";
            // 
            // SystemInfoLabel
            // 
            this.SystemInfoLabel.AutoSize = true;
            this.SystemInfoLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point);
            this.SystemInfoLabel.Location = new Point(35, 47);
            this.SystemInfoLabel.Name = "SystemInfoLabel";
            this.SystemInfoLabel.Size = new Size(136, 13);
            this.SystemInfoLabel.TabIndex = 2;
            this.SystemInfoLabel.Text = "Operating System Info:";
            // 
            // NumOfProcessorLabel
            // 
            this.NumOfProcessorLabel.AutoSize = true;
            this.NumOfProcessorLabel.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point);
            this.NumOfProcessorLabel.Location = new Point(37, 144);
            this.NumOfProcessorLabel.Name = "NumOfProcessorLabel";
            this.NumOfProcessorLabel.Size = new Size(77, 13);
            this.NumOfProcessorLabel.TabIndex = 3;
            this.NumOfProcessorLabel.Text = "System Info:";
            // 
            // OperatingSystemLabel
            // 
            this.OperatingSystemLabel.AutoSize = true;
            this.OperatingSystemLabel.Location = new Point(38, 71);
            this.OperatingSystemLabel.Name = "OperatingSystemLabel";
            this.OperatingSystemLabel.Size = new Size(50, 13);
            this.OperatingSystemLabel.TabIndex = 4;
            this.OperatingSystemLabel.Text = "Windows";
            // 
            // ServicePackLabel
            // 
            this.ServicePackLabel.AutoSize = true;
            this.ServicePackLabel.Location = new Point(38, 88);
            this.ServicePackLabel.Name = "ServicePackLabel";
            this.ServicePackLabel.Size = new Size(152, 13);
            this.ServicePackLabel.TabIndex = 6;
            this.ServicePackLabel.Text = "Service Pack info: (Build 9200)";
            // 
            // BitPlatformLabel
            // 
            this.BitPlatformLabel.AutoSize = true;
            this.BitPlatformLabel.Location = new Point(38, 105);
            this.BitPlatformLabel.Name = "BitPlatformLabel";
            this.BitPlatformLabel.Size = new Size(78, 13);
            this.BitPlatformLabel.TabIndex = 7;
            this.BitPlatformLabel.Text = "64-bit platform";
            // 
            // ProcessorsLabel
            // 
            this.ProcessorsLabel.Location = new Point(38, 167);
            this.ProcessorsLabel.Name = "ProcessorsLabel";
            this.ProcessorsLabel.Size = new Size(251, 55);
            this.ProcessorsLabel.TabIndex = 9;
            this.ProcessorsLabel.Text = "2 Physical processor(s) are found and would be consumed to activate your license.";
            // 
            // LicensingPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ProcessorsLabel);
            this.Controls.Add(this.BitPlatformLabel);
            this.Controls.Add(this.ServicePackLabel);
            this.Controls.Add(this.OperatingSystemLabel);
            this.Controls.Add(this.NumOfProcessorLabel);
            this.Controls.Add(this.SystemInfoLabel);
            this.Controls.Add(this.PageTitleLabel);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
            this.Name = "LicensingPage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
