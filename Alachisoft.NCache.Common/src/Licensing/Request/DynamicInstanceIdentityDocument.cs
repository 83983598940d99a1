/*
 * Reads the AWS identity document into the names activation uses. instanceId becomes ResourceId,
 * instanceType becomes VmSizeId, and accountId becomes SubscriptionId, matching the fields read
 * from Azure.
 */
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Request
{
    /// <summary>The AWS instance identity document (the parts activation uses).</summary>
    public class DynamicInstanceIdentityDocument
    {
        [JsonProperty("instanceId")]
        public string ResourceId { get; set; }

        [JsonProperty("instanceType")]
        public string VmSizeId { get; set; }

        [JsonProperty("accountId")]
        public string SubscriptionId { get; set; }

        [JsonProperty("region")]
        public string region { get; set; }
    }
}
