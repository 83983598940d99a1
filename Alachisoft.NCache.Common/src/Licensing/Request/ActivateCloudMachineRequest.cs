namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>Activation of a cloud machine: the activation data with the machine's size and its VM's details.</summary>
    public class ActivateCloudMachineRequest : WebRequestBase
    {
        public string ActivationText { get; set; }
        public string Edition { get; set; }
        public string ActivationKey { get; set; }

        /// <summary>Id of the activation being renewed; null for a new activation.</summary>
        public string ActivationId { get; set; }
        public string EnvironmentName { get; set; }
        public string NCacheVersion { get; set; }
        public int ServerLicenses { get; set; }
        public int ClientLicenses { get; set; }
        public int NumServerPhysicalCores { get; set; }
        public int NumServerLogicalCores { get; set; }
        public decimal Memory { get; set; }
        public VirtualMachineInfo VirtualMachine { get; set; }
    }
}
