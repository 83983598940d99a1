namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>What an on-premises activation request asks the licensing service for.</summary>
    public enum ActivationAction
    {
        Activate,
        Deactivate
    }
}
