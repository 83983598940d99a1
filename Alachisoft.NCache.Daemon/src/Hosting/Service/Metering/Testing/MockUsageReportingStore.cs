/*
 * Keeps usage markers in memory, keyed by store name, with a null name treated as the empty
 * string, and counts reads and writes for tests. Write counts a call even when it ignores a null
 * marker. Seed preloads a marker without touching either counter.
 */
using Alachisoft.NCache.Hosting.Service.Metering.Kubernetes;
using Alachisoft.NCache.Hosting.Service.Metering.Usage;
using System.Collections.Concurrent;

namespace Alachisoft.NCache.Hosting.Service.Metering.Testing
{
    public sealed class MockUsageReportingStore : IUsageReportingStore
    {
        private readonly ConcurrentDictionary<string, UsageMarker> _store
            = new ConcurrentDictionary<string, UsageMarker>();

        public int WriteCount { get; private set; }
        public int ReadCount { get; private set; }

        public UsageMarker? Read(string storeName)
        {
            ReadCount++;
            // Returns null for an unknown name; the read is counted either way.
            return _store.TryGetValue(storeName ?? string.Empty, out var m) ? m : null;
        }

        public void Write(string storeName, UsageMarker marker)
        {
            WriteCount++;
            if (marker == null) return;
            _store[storeName ?? string.Empty] = marker;
        }

        public void Seed(string storeName, UsageMarker marker)
            => _store[storeName ?? string.Empty] = marker;
    }
}
