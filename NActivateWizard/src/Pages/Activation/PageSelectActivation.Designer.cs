namespace NActivateWizard.Pages.Activation
{
    partial class PageSelectActivation
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.TitleLabel = new System.Windows.Forms.Label();
            this.OnlineRadioButton = new System.Windows.Forms.RadioButton();
            this.OnlineDescLabel = new System.Windows.Forms.Label();
            this.ManualRadioButton = new System.Windows.Forms.RadioButton();
            this.ManualDescLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.Location = new System.Drawing.Point(22, 13);
            this.TitleLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(168, 13);
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "Select an Activation Method";
            // 
            // OnlineRadioButton
            // 
            this.OnlineRadioButton.AutoSize = true;
            this.OnlineRadioButton.Checked = true;
            this.OnlineRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OnlineRadioButton.Location = new System.Drawing.Point(54, 59);
            this.OnlineRadioButton.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            this.OnlineRadioButton.Name = "OnlineRadioButton";
            this.OnlineRadioButton.Size = new System.Drawing.Size(156, 17);
            this.OnlineRadioButton.TabIndex = 1;
            this.OnlineRadioButton.TabStop = true;
            this.OnlineRadioButton.Text = "Online (Recommended)";
            this.OnlineRadioButton.UseVisualStyleBackColor = true;
            // 
            // OnlineDescLabel
            // 
            this.OnlineDescLabel.AutoSize = true;
            this.OnlineDescLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.OnlineDescLabel.Location = new System.Drawing.Point(75, 83);
            this.OnlineDescLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.OnlineDescLabel.Name = "OnlineDescLabel";
            this.OnlineDescLabel.Size = new System.Drawing.Size(252, 13);
            this.OnlineDescLabel.TabIndex = 2;
            this.OnlineDescLabel.Text = "Internet connection is required from this computer.";
            // 
            // ManualRadioButton
            // 
            this.ManualRadioButton.AutoSize = true;
            this.ManualRadioButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ManualRadioButton.Location = new System.Drawing.Point(54, 128);
            this.ManualRadioButton.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            this.ManualRadioButton.Name = "ManualRadioButton";
            this.ManualRadioButton.Size = new System.Drawing.Size(62, 17);
            this.ManualRadioButton.TabIndex = 3;
            this.ManualRadioButton.TabStop = true;
            this.ManualRadioButton.Text = "Offline";
            this.ManualRadioButton.UseVisualStyleBackColor = true;
            // 
            // ManualDescLabel
            // 
            this.ManualDescLabel.Location = new System.Drawing.Point(75, 153);
            this.ManualDescLabel.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.ManualDescLabel.Name = "ManualDescLabel";
            this.ManualDescLabel.Size = new System.Drawing.Size(327, 147);
            this.ManualDescLabel.TabIndex = 4;
            this.ManualDescLabel.Text = "This allows you to activate a server that has no Internet connection. You\'re requ" +
    "ired to generate an \"Activation Request Code URL\" from this computer, copy it t" +
    "o another computer with Internet access, open that URL to obtain \"Activation Aut" +
    "horization Code\", copy that Authorization Code back to this computer, and compl" +
    "ete your activation";
            // 
            // PageSelectActivation
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ManualDescLabel);
            this.Controls.Add(this.ManualRadioButton);
            this.Controls.Add(this.OnlineDescLabel);
            this.Controls.Add(this.OnlineRadioButton);
            this.Controls.Add(this.TitleLabel);
            this.Margin = new System.Windows.Forms.Padding(5, 3, 5, 3);
            this.Name = "PageSelectActivation";
            this.Size = new System.Drawing.Size(416, 387);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.RadioButton OnlineRadioButton;
        private System.Windows.Forms.Label OnlineDescLabel;
        private System.Windows.Forms.RadioButton ManualRadioButton;
        private System.Windows.Forms.Label ManualDescLabel;
    }
}
