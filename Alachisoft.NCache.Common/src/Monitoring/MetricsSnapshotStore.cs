/*
 * Keeps one snapshot per session id in a static dictionary, locking on that dictionary for every
 * call; Store overwrites, Remove drops and GetSnapshots copies the values.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>The latest counter snapshot of each publishing session of this process.</summary>
    public static class MetricsSnapshotStore
    {
        private static readonly Dictionary<string, MetricsSnapshot> s_snapshots = new Dictionary<string, MetricsSnapshot>();

        public static void Store(MetricsSnapshot snapshot)
        {
            // A second Store with the same SessionId replaces the first, and a null SessionId
            // makes the indexer throw.
            lock (s_snapshots) s_snapshots[snapshot.SessionId] = snapshot;
        }

        public static void Remove(string sessionId)
        {
            lock (s_snapshots) s_snapshots.Remove(sessionId);
        }

        public static IReadOnlyCollection<MetricsSnapshot> GetSnapshots()
        {
            // The list is built inside the lock, so callers can enumerate it while other threads
            // store or remove.
            lock (s_snapshots) return new List<MetricsSnapshot>(s_snapshots.Values);
        }
    }
}
