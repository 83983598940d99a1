namespace NActivateWizard.NetCore.Model
{
    /// <summary>A page asks the wizard to set its buttons.</summary>
    public delegate void ControlsStatusChanged(WizardControlsStatus status);

    /// <summary>A page asks the wizard to go back to a page already shown.</summary>
    public delegate void MoveToPage(Page page, bool adjustPageFocus);
}
