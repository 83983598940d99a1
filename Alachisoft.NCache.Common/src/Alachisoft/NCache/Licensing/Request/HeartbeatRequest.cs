/*
 * Defines the JSON body of a heartbeat sent to the licensing service. It carries subscription and
 * machine resource ids, activation status, license kind, server and client CPU counts, memory, a
 * violation flag and an expiry, plus one nested HeartbeatInfo snapshot. Each JSON key is fixed by
 * an attribute, so renaming a property does not change the wire format. UserInfo and
 * IsCloudActivated are marked JsonIgnore and stay local.
 */
using Alachisoft.NCache.Common.Licensing;
using Alachisoft.NCache.Common.Licensing.Request;
using Newtonsoft.Json;
using System;

namespace Alachisoft.NCache.Licensing.Request
{
    public class HeartbeatRequest : WebRequestBase
    {
        [JsonProperty("sub-id")]
        public string SubscriptionID { get; set; }

        [JsonProperty("res-id")]
        public string MachineResourceID { get; set; }

        [JsonProperty("act-status")]
        public CloudActivationStatus ActivationStatus { get; set; }

        [JsonProperty("srv-lic-csd")]
        public int NumServerLicensesConsumed { get; set; }

        [JsonProperty("lic-knd")]
        public LicenseKind LicenseKind { get; set; }

        [JsonProperty("srv-cpu")]
        public int NumServerCPU { get; set; }

        [JsonProperty("cnt-lic")]
        public int NumClientCPU { get; set; }

        [JsonProperty("fst-hb")]
        public bool FirstHeartbeat { get; set; }

        /// <summary>
        /// The JSON key must stay exactly as written, because it is the name the receiving side
        /// matches.
        /// </summary>
        [JsonProperty("hearbeats")]
        public HeartbeatInfo Heartbeat { get; set; }

        [JsonProperty("mem")]
        public decimal Memory { get; set; }

        [JsonProperty("viol")]
        public bool Violation { get; set; }

        [JsonProperty("expiry")]
        public DateTime Expiry { get; set; }

        [JsonIgnore]
        public CloudUserInfo UserInfo { get; set; }

        [JsonIgnore]
        public bool IsCloudActivated 
        {
            get 
            {
                // Any non-null subscription id counts as activated, even an empty one; only null
                // returns false.
                if (SubscriptionID != null)
                    return true;
                return false;
            }
        }

        
    }

    /// <summary>
    /// ACTIVATED is fixed at 0 and the others take 1, 2 and 3 in order, so inserting or reordering
    /// members changes their numbers.
    /// </summary>
    public enum CloudActivationStatus
    {
        ACTIVATED = 0,
        DEACTIVATED,
        EXPIRED,
        INEVALUATION,
    }
}
