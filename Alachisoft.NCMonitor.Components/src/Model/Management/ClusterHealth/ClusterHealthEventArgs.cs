using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth
{
    /// <summary>
    /// How one node of the cluster stands: whether its cache runs, which running servers it cannot
    /// reach and how many clients it serves.
    /// </summary>
    public class ClusterHealthEventArgs : EventArgs
    {
        public string Node { get; set; }
        public bool IsReplica { get; set; }
        public CacheNodeStatus Status { get; set; }
        public List<string> BrokenServer { get; } = new List<string>();
        public int ClientCount { get; set; }
    }
}
