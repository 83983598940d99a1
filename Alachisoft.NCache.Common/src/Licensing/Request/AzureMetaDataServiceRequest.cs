/*
 * Maps the parts of the Azure instance metadata reply that activation uses onto their JSON names.
 * GetPostData writes the object back with those same names, so the VM size, location and ids go on
 * as Azure gave them.
 */
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>What the Azure instance metadata service answers about the VM (the parts activation uses).</summary>
    public class AzureMetaDataServiceRequest
    {
        [JsonProperty("compute")]
        public AzureCompute Compute { get; set; }

        [JsonProperty("network")]
        public Network Network { get; set; }

        public string GetPostData()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class AzureCompute
    {
        [JsonProperty("resourceId")]
        public string ResourceId { get; set; }

        [JsonProperty("subscriptionId")]
        public string SubscriptionId { get; set; }

        [JsonProperty("vmSize")]
        public string VmSize { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }
    }
}
