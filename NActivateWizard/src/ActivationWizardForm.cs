using System;
using System.Windows.Forms;

namespace NActivateWizard
{
    /// <summary>
    /// This is hostform for activation wizard and manages all wizard specific operation
    /// </summary> 
    public partial class ActivationWizardForm : Form
    {
        #region	--Constructors--

        /// <summary>
        /// Constructor for class
        /// </summary>
        public ActivationWizardForm()
        {
            InitializeComponent();
            // The wizard control is added after InitializeComponent, so it is already on this form
            // when its Load handler calls FindForm to set the Accept and Cancel buttons.
            this.Controls.Add(new WizardForm());
        }

        #endregion

        #region	--Form Events--

        /// <summary>
        /// Event handler for form load event
        /// </summary>
        /// <param name="sender">Reference for event sender</param>
        /// <param name="e">Event arguments object containing event specific data</param>
        private void ActivationWizardForm_Load(object sender, EventArgs e)
        {

        }
        #endregion
    }
}
