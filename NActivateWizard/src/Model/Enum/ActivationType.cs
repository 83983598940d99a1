namespace NActivateWizard.Model.Enum
{
    /// <summary>
    /// What the user chose to do on the first page.
    /// </summary>
    public enum ActivationType
    {
        Activate,
        Extend,
        Reactivate,
        Deactivate
    }
}
