namespace NActivateWizard.NetCore.Model
{
    /// <summary>
    /// State of one of the wizard's buttons.
    /// </summary>
    public enum ControlStatus
    {
        Enabled,
        Disabled
    }
}
