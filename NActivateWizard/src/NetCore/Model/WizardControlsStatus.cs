namespace NActivateWizard.NetCore.Model
{
    /// <summary>
    /// States of the wizard's Back, Next, Cancel and Finish buttons that a page asks for.
    /// </summary>
    public class WizardControlsStatus
    {
        /// <summary>An inner page: every button but Finish.</summary>
        public static readonly WizardControlsStatus DEFAULT_STATUS = new WizardControlsStatus(ControlStatus.Enabled, ControlStatus.Enabled, ControlStatus.Enabled, ControlStatus.Disabled);
        /// <summary>The first page: nothing to go back to.</summary>
        public static readonly WizardControlsStatus INITIAL_STATUS = new WizardControlsStatus(ControlStatus.Disabled, ControlStatus.Enabled, ControlStatus.Enabled, ControlStatus.Disabled);
        /// <summary>A page that ends a path: its own button does the work, so no Next.</summary>
        public static readonly WizardControlsStatus LAST_PAGE_STATUS = new WizardControlsStatus(ControlStatus.Enabled, ControlStatus.Disabled, ControlStatus.Enabled, ControlStatus.Disabled);
        /// <summary>The work is done: only Finish is left.</summary>
        public static readonly WizardControlsStatus FINAL_STATUS = new WizardControlsStatus(ControlStatus.Disabled, ControlStatus.Disabled, ControlStatus.Disabled, ControlStatus.Enabled);

        public WizardControlsStatus(ControlStatus backButton, ControlStatus nextButton, ControlStatus cancelButton, ControlStatus finishButton)
        {
            BackButton = backButton;
            NextButton = nextButton;
            CancelButton = cancelButton;
            FinishButton = finishButton;
        }

        public ControlStatus BackButton { get; private set; }
        public ControlStatus NextButton { get; private set; }
        public ControlStatus CancelButton { get; private set; }
        public ControlStatus FinishButton { get; private set; }
    }
}
