using System;
using Alachisoft.NCache.Common.DataStructures.Clustered;

namespace Alachisoft.NCache.Common.Events
{
    /// <summary>The keys added, updated and removed since a client last polled.</summary>
    [Serializable]
    public class PollingResult
    {
        public ClusteredList<string> AddedKeys { get; set; } = new ClusteredList<string>();

        public ClusteredList<string> UpdatedKeys { get; set; } = new ClusteredList<string>();

        public ClusteredList<string> RemovedKeys { get; set; } = new ClusteredList<string>();

        /// <summary>Whether the members moved buckets while the result was gathered, so keys may be missing.</summary>
        public bool IsInStateTransfer { get; set; }

        /// <summary>Whether this is the first poll the cache answers the client since the cache started.</summary>
        public bool FirstPollCall { get; set; }
    }
}
