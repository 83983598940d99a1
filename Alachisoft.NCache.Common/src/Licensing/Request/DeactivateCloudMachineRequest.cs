namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>Deactivation of a cloud machine, named by its VM's resource id and the key it was activated with.</summary>
    public class DeactivateCloudMachineRequest : WebRequestBase
    {
        public string ActivationText { get; set; }
        public string Edition { get; set; }
        public string CloudActivationKey { get; set; }
        public string ResourceId { get; set; }
    }
}
