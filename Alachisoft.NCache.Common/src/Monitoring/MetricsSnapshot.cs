/*
 * Holds one publishing session's identity fields and its latest counter values keyed by short ids;
 * MetricsSnapshotStore replaces a whole snapshot at a time by session id.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>The last counter values a publisher sent, as <see cref="MetricsSnapshotStore"/> keeps them.</summary>
    public class MetricsSnapshot
    {
        public string SessionId { get; set; }
        public string Version { get; set; }
        public Publisher Category { get; set; }
        public string InstanceName { get; set; }
        public string CacheConfigID { get; set; }
        public bool FromReplica { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so readers need no null check unless a caller sets it to
        /// null.
        /// </summary>
        public IDictionary<short, double> Values { get; set; } = new Dictionary<short, double>();
    }
}
