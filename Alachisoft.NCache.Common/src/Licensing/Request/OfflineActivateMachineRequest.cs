namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>Activation carried to the licensing site by hand, inside the offline request URL.</summary>
    public class OfflineActivateMachineRequest : WebRequestBase
    {
        public string ActivationText { get; set; }
        public string Edition { get; set; }
        public VirtualMachineInfo VirtualMachine { get; set; }
    }
}
