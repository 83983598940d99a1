namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>Activation or deactivation of an on-premises machine: its encoded activation data and edition.</summary>
    public class ActivateOnPremMachineRequest : WebRequestBase
    {
        public ActivationAction Action { get; set; }
        public string ActivationText { get; set; }
        public string Edition { get; set; }
    }
}
