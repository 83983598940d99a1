namespace Alachisoft.NCMonitor.Components.View.Dialogs
{
    partial class EventDialog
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this._groupBox = new System.Windows.Forms.GroupBox();
            this._richTextBoxMessage = new System.Windows.Forms.RichTextBox();
            this._lblDescription = new System.Windows.Forms.Label();
            this._lblComputerValue = new System.Windows.Forms.Label();
            this._lblComputer = new System.Windows.Forms.Label();
            this._lblEventIDValue = new System.Windows.Forms.Label();
            this._lblEventID = new System.Windows.Forms.Label();
            this._lblTypeValue = new System.Windows.Forms.Label();
            this._lblType = new System.Windows.Forms.Label();
            this._lblTimeValue = new System.Windows.Forms.Label();
            this._lblTime = new System.Windows.Forms.Label();
            this._lblSourceValue = new System.Windows.Forms.Label();
            this._lblSource = new System.Windows.Forms.Label();
            this._lblDateValue = new System.Windows.Forms.Label();
            this._lblDate = new System.Windows.Forms.Label();
            this._btnOK = new System.Windows.Forms.Button();
            this._groupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // _groupBox
            // 
            this._groupBox.Controls.Add(this._richTextBoxMessage);
            this._groupBox.Controls.Add(this._lblDescription);
            this._groupBox.Controls.Add(this._lblComputerValue);
            this._groupBox.Controls.Add(this._lblComputer);
            this._groupBox.Controls.Add(this._lblEventIDValue);
            this._groupBox.Controls.Add(this._lblEventID);
            this._groupBox.Controls.Add(this._lblTypeValue);
            this._groupBox.Controls.Add(this._lblType);
            this._groupBox.Controls.Add(this._lblTimeValue);
            this._groupBox.Controls.Add(this._lblTime);
            this._groupBox.Controls.Add(this._lblSourceValue);
            this._groupBox.Controls.Add(this._lblSource);
            this._groupBox.Controls.Add(this._lblDateValue);
            this._groupBox.Controls.Add(this._lblDate);
            this._groupBox.Location = new System.Drawing.Point(12, 12);
            this._groupBox.Name = "_groupBox";
            this._groupBox.Size = new System.Drawing.Size(353, 314);
            this._groupBox.TabIndex = 0;
            this._groupBox.TabStop = false;
            this._groupBox.Text = "Event";
            // 
            // _richTextBoxMessage
            // 
            this._richTextBoxMessage.BackColor = System.Drawing.Color.White;
            this._richTextBoxMessage.Location = new System.Drawing.Point(15, 143);
            this._richTextBoxMessage.Name = "_richTextBoxMessage";
            this._richTextBoxMessage.ReadOnly = true;
            this._richTextBoxMessage.Size = new System.Drawing.Size(323, 158);
            this._richTextBoxMessage.TabIndex = 13;
            this._richTextBoxMessage.Text = "";
            // 
            // _lblDescription
            // 
            this._lblDescription.AutoSize = true;
            this._lblDescription.Location = new System.Drawing.Point(17, 127);
            this._lblDescription.Name = "_lblDescription";
            this._lblDescription.Size = new System.Drawing.Size(63, 13);
            this._lblDescription.TabIndex = 12;
            this._lblDescription.Text = "Description:";
            // 
            // _lblComputerValue
            // 
            this._lblComputerValue.AutoSize = true;
            this._lblComputerValue.Location = new System.Drawing.Point(233, 89);
            this._lblComputerValue.Name = "_lblComputerValue";
            this._lblComputerValue.Size = new System.Drawing.Size(94, 13);
            this._lblComputerValue.TabIndex = 11;
            this._lblComputerValue.Text = "<Computer Value>";
            // 
            // _lblComputer
            // 
            this._lblComputer.AutoSize = true;
            this._lblComputer.Location = new System.Drawing.Point(168, 89);
            this._lblComputer.Name = "_lblComputer";
            this._lblComputer.Size = new System.Drawing.Size(55, 13);
            this._lblComputer.TabIndex = 10;
            this._lblComputer.Text = "Computer:";
            // 
            // _lblEventIDValue
            // 
            this._lblEventIDValue.AutoSize = true;
            this._lblEventIDValue.Location = new System.Drawing.Point(73, 89);
            this._lblEventIDValue.Name = "_lblEventIDValue";
            this._lblEventIDValue.Size = new System.Drawing.Size(61, 13);
            this._lblEventIDValue.TabIndex = 9;
            this._lblEventIDValue.Text = "<Event ID>";
            // 
            // _lblEventID
            // 
            this._lblEventID.AutoSize = true;
            this._lblEventID.Location = new System.Drawing.Point(17, 89);
            this._lblEventID.Name = "_lblEventID";
            this._lblEventID.Size = new System.Drawing.Size(52, 13);
            this._lblEventID.TabIndex = 8;
            this._lblEventID.Text = "Event ID:";
            // 
            // _lblTypeValue
            // 
            this._lblTypeValue.AutoSize = true;
            this._lblTypeValue.Location = new System.Drawing.Point(233, 60);
            this._lblTypeValue.Name = "_lblTypeValue";
            this._lblTypeValue.Size = new System.Drawing.Size(43, 13);
            this._lblTypeValue.TabIndex = 7;
            this._lblTypeValue.Text = "<Type>";
            // 
            // _lblType
            // 
            this._lblType.AutoSize = true;
            this._lblType.Location = new System.Drawing.Point(168, 60);
            this._lblType.Name = "_lblType";
            this._lblType.Size = new System.Drawing.Size(34, 13);
            this._lblType.TabIndex = 6;
            this._lblType.Text = "Type:";
            // 
            // _lblTimeValue
            // 
            this._lblTimeValue.AutoSize = true;
            this._lblTimeValue.Location = new System.Drawing.Point(73, 60);
            this._lblTimeValue.Name = "_lblTimeValue";
            this._lblTimeValue.Size = new System.Drawing.Size(42, 13);
            this._lblTimeValue.TabIndex = 5;
            this._lblTimeValue.Text = "<Time>";
            // 
            // _lblTime
            // 
            this._lblTime.AutoSize = true;
            this._lblTime.Location = new System.Drawing.Point(17, 60);
            this._lblTime.Name = "_lblTime";
            this._lblTime.Size = new System.Drawing.Size(33, 13);
            this._lblTime.TabIndex = 4;
            this._lblTime.Text = "Time:";
            // 
            // _lblSourceValue
            // 
            this._lblSourceValue.AutoSize = true;
            this._lblSourceValue.Location = new System.Drawing.Point(233, 31);
            this._lblSourceValue.Name = "_lblSourceValue";
            this._lblSourceValue.Size = new System.Drawing.Size(53, 13);
            this._lblSourceValue.TabIndex = 3;
            this._lblSourceValue.Text = "<Source>";
            // 
            // _lblSource
            // 
            this._lblSource.AutoSize = true;
            this._lblSource.Location = new System.Drawing.Point(168, 31);
            this._lblSource.Name = "_lblSource";
            this._lblSource.Size = new System.Drawing.Size(44, 13);
            this._lblSource.TabIndex = 2;
            this._lblSource.Text = "Source:";
            // 
            // _lblDateValue
            // 
            this._lblDateValue.Location = new System.Drawing.Point(73, 31);
            this._lblDateValue.Name = "_lblDateValue";
            this._lblDateValue.Size = new System.Drawing.Size(89, 13);
            this._lblDateValue.TabIndex = 1;
            this._lblDateValue.Text = "<Date>";
            // 
            // _lblDate
            // 
            this._lblDate.AutoSize = true;
            this._lblDate.Location = new System.Drawing.Point(17, 31);
            this._lblDate.Name = "_lblDate";
            this._lblDate.Size = new System.Drawing.Size(33, 13);
            this._lblDate.TabIndex = 0;
            this._lblDate.Text = "Date:";
            // 
            // _btnOK
            // 
            this._btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btnOK.Location = new System.Drawing.Point(288, 336);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.TabIndex = 1;
            this._btnOK.Text = "OK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // EventDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(377, 369);
            this.ControlBox = false;
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._groupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EventDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Event Details";
            this._groupBox.ResumeLayout(false);
            this._groupBox.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox _groupBox;
        private System.Windows.Forms.Label _lblSource;
        private System.Windows.Forms.Label _lblDateValue;
        private System.Windows.Forms.Label _lblDate;
        private System.Windows.Forms.Label _lblTypeValue;
        private System.Windows.Forms.Label _lblType;
        private System.Windows.Forms.Label _lblTimeValue;
        private System.Windows.Forms.Label _lblTime;
        private System.Windows.Forms.Label _lblSourceValue;
        private System.Windows.Forms.Label _lblEventIDValue;
        private System.Windows.Forms.Label _lblEventID;
        private System.Windows.Forms.Label _lblComputerValue;
        private System.Windows.Forms.Label _lblComputer;
        private System.Windows.Forms.Label _lblDescription;
        private System.Windows.Forms.RichTextBox _richTextBoxMessage;
        private System.Windows.Forms.Button _btnOK;
    }
}
