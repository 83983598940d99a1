/*
 * Collects the registrant's details into the shared UserInfo. InitializePage fills only empty
 * boxes from the stored values. Validate requires first name, last name and email to contain
 * something other than whitespace. ExtractWizardEntries writes every box back trimmed. The nine
 * label-and-box rows are built in code by AddField, whose row number sets both position and tab
 * order.
 */
using System.Drawing;
using System.Windows.Forms;
using Alachisoft.NCache.Licensing.DOM;
using NActivateWizard.Model;

namespace NActivateWizard.Pages.Activation
{
    /// <summary>
    /// Takes the details of the person the license is registered to; first name, last name and
    /// email are required, the rest may stay empty.
    /// </summary>
    public class UserInfoPage : WizardUserControlBase
    {
        private System.ComponentModel.IContainer components = null;
        private Label TitleLabel;
        private TextBox FirstNameTextBox;
        private TextBox LastNameTextBox;
        private TextBox EmailTextBox;
        private TextBox CompanyTextBox;
        private TextBox PhoneTextBox;
        private TextBox CityTextBox;
        private TextBox StateTextBox;
        private TextBox CountryTextBox;
        private TextBox ZipTextBox;

        public UserInfoPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Empty boxes are filled from the details stored on this machine, so a reactivation starts
        /// with what was registered before.
        /// </summary>
        public override void InitializePage(WizardEntries wizardEntry)
        {
            UserInfo userInfo = wizardEntry.LicenseProperties.UserInfo;
            Fill(FirstNameTextBox, userInfo.FirstName);
            Fill(LastNameTextBox, userInfo.LastName);
            Fill(EmailTextBox, userInfo.Email);
            Fill(CompanyTextBox, userInfo.Company);
            Fill(PhoneTextBox, userInfo.Phone);
            Fill(CityTextBox, userInfo.City);
            Fill(StateTextBox, userInfo.State);
            Fill(CountryTextBox, userInfo.Country);
            Fill(ZipTextBox, userInfo.Zip);
        }

        private static void Fill(TextBox textBox, string value)
        {
            // A box is filled only when it is empty and the stored value is not. Text the user
            // typed before going back and forth is kept: if the box holds "Ann" and the stored
            // name is "Anna", the box still shows "Ann".
            if (textBox.TextLength == 0 && !string.IsNullOrEmpty(value))
                textBox.Text = value;
        }

        public override bool Validate()
        {
            // Whitespace-only text counts as missing, so "  " in the email box fails here rather
            // than being saved as an empty string after Trim.
            if (string.IsNullOrWhiteSpace(FirstNameTextBox.Text) || string.IsNullOrWhiteSpace(LastNameTextBox.Text) || string.IsNullOrWhiteSpace(EmailTextBox.Text))
            {
                UIShell.ErrorBox(this, "First name, last name and email must be specified.");
                return false;
            }
            return true;
        }

        public override void ExtractWizardEntries(WizardEntries wizardEntry)
        {
            UserInfo userInfo = wizardEntry.LicenseProperties.UserInfo;
            // Every field is saved trimmed, including the optional ones. An empty optional box
            // stores an empty string.
            userInfo.FirstName = FirstNameTextBox.Text.Trim();
            userInfo.LastName = LastNameTextBox.Text.Trim();
            userInfo.Email = EmailTextBox.Text.Trim();
            userInfo.Company = CompanyTextBox.Text.Trim();
            userInfo.Phone = PhoneTextBox.Text.Trim();
            userInfo.City = CityTextBox.Text.Trim();
            userInfo.State = StateTextBox.Text.Trim();
            userInfo.Country = CountryTextBox.Text.Trim();
            userInfo.Zip = ZipTextBox.Text.Trim();
        }

        public override void AdjustFocus()
        {
            base.AdjustFocus();
            FirstNameTextBox.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>One label and its box per row, in tab order.</summary>
        private TextBox AddField(string labelText, int row)
        {
            // Rows are 28 pixels apart below the title. Row 2 (Email) has top 44 + 56 = 100, with
            // its label at y 103 and TabIndex 5 and its box at TabIndex 6. The title takes
            // TabIndex 0, so tabbing runs down the rows. Row 8 ends at 268 + 20 = 288, inside the
            // 315-pixel page.
            int top = 44 + row * 28;
            this.Controls.Add(new Label { AutoSize = true, Location = new Point(27, top + 3), Text = labelText, TabIndex = row * 2 + 1 });
            TextBox textBox = new TextBox { Location = new Point(112, top), Size = new Size(186, 20), TabIndex = row * 2 + 2 };
            this.Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// The title is added before the fields, and the fields are added in row order. AddField
        /// also adds each label and box to Controls itself, which is why the fields are not added
        /// again at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.TitleLabel = new Label();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.AutoSize = true;
            this.TitleLabel.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.TitleLabel.Location = new Point(15, 16);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.TabIndex = 0;
            this.TitleLabel.Text = "User Information";
            this.Controls.Add(this.TitleLabel);
            // 
            // Fields
            // 
            this.FirstNameTextBox = AddField("First Name: *", 0);
            this.LastNameTextBox = AddField("Last Name: *", 1);
            this.EmailTextBox = AddField("Email: *", 2);
            this.CompanyTextBox = AddField("Company:", 3);
            this.PhoneTextBox = AddField("Phone:", 4);
            this.CityTextBox = AddField("City:", 5);
            this.StateTextBox = AddField("State:", 6);
            this.CountryTextBox = AddField("Country:", 7);
            this.ZipTextBox = AddField("Zip:", 8);
            // 
            // UserInfoPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "UserInfoPage";
            this.Size = new Size(312, 315);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
