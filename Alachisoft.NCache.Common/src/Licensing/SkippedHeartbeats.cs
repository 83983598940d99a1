/*
 * Groups heartbeat snapshots under one subscription id and machine id; the list starts null until
 * it is assigned.
 */
using Alachisoft.NCache.Licensing.Request;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Licensing
{
    public class SkippedHeartbeats
    {
        public string SubscriptionID { get; set; }
        public string MachineUID { get; set; }
        public List<HeartbeatInfo> Heartbeats { get; set; }
    }
}
