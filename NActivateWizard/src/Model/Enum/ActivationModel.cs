namespace NActivateWizard.Model.Enum
{
    /// <summary>
    /// How a request reaches the licensing service: directly from this machine, or as a URL the
    /// user carries to a machine with Internet access.
    /// </summary>
    public enum ActivationModel
    {
        Online,
        Manual
    }
}
