/*
 * Wizard page that writes the activation method the user picked, online or manual, into the shared
 * wizard entries.
 */
using System.Windows.Forms;
using NActivateWizard;
using NActivateWizard.Model;
using NActivateWizard.Model.Enum;

namespace NActivateWizard.Pages.Activation {
	public partial class PageSelectActivation : WizardUserControlBase {
		public PageSelectActivation()
		{
			InitializeComponent();
		}
		public override void ExtractWizardEntries(WizardEntries wizardEntry) {
			// Online starts checked in the designer, and any state where it is not checked,
			// including neither button checked, is stored as Manual.
			if (OnlineRadioButton.Checked) {
				wizardEntry.ActivationModel = ActivationModel.Online;
			} else {
				wizardEntry.ActivationModel = ActivationModel.Manual;
			}
		}
	}
}
