namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>Registration of an evaluation key on a cloud VM.</summary>
    public class EvaluateCloudMachineRequest : WebRequestBase
    {
        public string Key { get; set; }
        public string Edition { get; set; }
        public VirtualMachineInfo VmInfo { get; set; }
    }
}
