using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>The cloud VM a machine runs on, as sent with cloud activation and evaluation requests.</summary>
    public class VirtualMachineInfo
    {
        public CloudType CloudType { get; set; }
        public string ApiVersion { get; set; }
        public string ResourceId { get; set; }
        public string SizeName { get; set; }
        public string SubscriptionId { get; set; }
        public string Location { get; set; }

        /// <summary>Image the VM was started from; AWS only.</summary>
        public string AmiId { get; set; }
        public Network Network { get; set; }

        /// <summary>The VM described by the Azure instance metadata; throws when the answer lacks its compute section.</summary>
        public static VirtualMachineInfo Parse(AzureMetaDataServiceRequest metadata)
        {
            return new VirtualMachineInfo
            {
                ResourceId = metadata.Compute.ResourceId,
                SizeName = metadata.Compute.VmSize,
                SubscriptionId = metadata.Compute.SubscriptionId,
                Location = metadata.Compute.Location,
                Network = metadata.Network
            };
        }

        public string GetPostData()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
