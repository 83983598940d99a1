/*
 * Captures one heartbeat snapshot for the licensing web request: the UTC time it was created, the
 * license kind, and counts of consumed server licenses and client CPUs, each serialized to JSON
 * under a short fixed name.
 */
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Request;
using Alachisoft.NCache.Licensing;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Licensing.Request
{
    public class HeartbeatInfo : WebRequestBase
    {
        public HeartbeatInfo() : base()
        {
            // The timestamp is set when the object is constructed, so it records creation time
            // rather than send time.
            UTCRequestTime = CloudDateTimeHelper.GetDateTimeUtcNowInString();
        }

        [JsonProperty("hb-time")]
        public string UTCRequestTime { get; set; }

        [JsonProperty("lic-knd")]
        public LicenseKind LicenseKind { get; set; }

        [JsonProperty("srv-lic")]
        public int NumServerLicensesConsumed { get; set; }

        [JsonProperty("cnt-lic")]
        public int NumClientCPU { get; set; }

    }
}
