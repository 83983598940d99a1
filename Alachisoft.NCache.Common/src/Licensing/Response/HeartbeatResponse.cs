/*
 * Holds the licensing service's answer to a heartbeat: the action to take, a keep-alive limit, an
 * error text, the next heartbeat interval, a key, a client CPU count and an hourly heartbeat
 * threshold. It can be read from JSON and can also be written in NCache's compact binary form.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Common.Licensing.Response
{
    public class HeartbeatResponse : WebResponseBase, ICompactSerializable
    {
        [JsonProperty("action")]
        public Action Action { get; set; }

        [JsonProperty("keep-alive")]
        public string KeepAliveUntil { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("hb-interval")]
        public string HeartbeatInterval { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("num-client-cpu")]
        public int NumClientCPU { get; set; }

        [JsonProperty("hourly-hb-threshold")]
        public string HourlyHeartbeatThreshold { get; set; }

        /// <summary>
        /// This flag is excluded from JSON, so it never comes from the service, but it is included
        /// in the compact form.
        /// </summary>
        [JsonIgnore]
        public bool InstantHeartbeatRetry { get; set; }

        /// <summary>
        /// The read order must match Serialize exactly. Key has no place in the compact form, so it
        /// is null after a round trip.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            Action = (Action)reader.ReadInt32();
            KeepAliveUntil = reader.ReadObject() as string;
            Error = reader.ReadObject() as string;
            HeartbeatInterval = reader.ReadObject() as string;
            NumClientCPU = reader.ReadInt32();
            HourlyHeartbeatThreshold = reader.ReadObject() as string;
            InstantHeartbeatRetry = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write((int)Action);
            writer.WriteObject(KeepAliveUntil);
            writer.WriteObject(Error);
            writer.WriteObject(HeartbeatInterval);
            writer.Write(NumClientCPU);
            writer.WriteObject(HourlyHeartbeatThreshold);
            writer.Write(InstantHeartbeatRetry);
        }
    }

    /// <summary>
    /// Explicit values fix the integers that Serialize writes and Deserialize casts back.
    /// </summary>
    public enum Action
    {
        KeepRunning = 0,
        Reactivation = 1,
        Deactivation = 2,
        ExtendEvaluation = 3
    }
}
