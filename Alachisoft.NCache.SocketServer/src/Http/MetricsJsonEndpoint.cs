using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management;


namespace Alachisoft.NCache.SocketServer.Http
{
    /// <summary>
    /// <c>GET /metrics/json</c> — the stored counter snapshots (see <see cref="MetricsSnapshotStore"/>),
    /// serialized to JSON: <c>{ exportedAt, version, metrics: [{ category, cacheName, ..., sessionId,
    /// values: { counterName: value } }] }</c>.
    /// </summary>
    public sealed class MetricsJsonEndpoint : IServiceHttpEndpoint
    {
        public string Path => "/metrics/json";
        /// <summary>
        /// A HEAD request arrives with Method "GET", so this also serves HEAD.
        /// </summary>
        public IEnumerable<string> Methods => new[] { "GET" };

        // The NCache version of this build; resolved once, then reused, for the metrics "version" property.
        private static readonly Lazy<string> ServiceVersion = new Lazy<string>(
            Alachisoft.NCache.Common.Monitoring.Version.GetVersion, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public ServiceHttpResponse Handle(ServiceHttpRequest request)
        {
            IReadOnlyCollection<MetricsSnapshot> snapshots = MetricsSnapshotStore.GetSnapshots();

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            // The "o" format of a UTC time gives an ISO 8601 round-trip string ending in Z.
            writer.Property("exportedAt", DateTime.UtcNow.ToString("o"));

            // Use the first version stamped on a snapshot; fall back to this build's version.
            string version = snapshots.Select(x => x.Version).FirstOrDefault(x => !string.IsNullOrEmpty(x));
            if (string.IsNullOrEmpty(version)) version = ServiceVersion.Value;
            // An empty string is written when no version is available from either source.
            writer.Property("version", version ?? string.Empty);

            writer.PropertyName("metrics");
            writer.BeginArray();
            foreach (MetricsSnapshot snapshot in snapshots)
            {
                writer.BeginObject();
                writer.Property("category", snapshot.Category.ToString());

                // Client snapshots report the client's address and the cache it belongs to.
                if (snapshot.Category == Publisher.CLIENT)
                {
                    writer.Property("clientAddress", snapshot.InstanceName ?? string.Empty);
                    writer.Property("cacheName", snapshot.CacheConfigID ?? string.Empty);
                }
                else
                {
                    writer.Property("cacheName", snapshot.InstanceName ?? string.Empty);
                    // Only non-client snapshots carry fromReplica.
                    writer.Property("fromReplica", snapshot.FromReplica);
                }
                writer.Property("sessionId", snapshot.SessionId);

                writer.PropertyName("values");
                writer.BeginObject();
                foreach (KeyValuePair<short, double> counter in snapshot.Values)
                {
                    // Counter keys are short ids, and names are looked up per session.
                    string name = MetricsMetadataStore.GetCounterName(snapshot.SessionId, counter.Key);
                    // Values are written as JSON strings in invariant culture, so 0.5 becomes
                    // "0.5", never "0,5".
                    writer.Property(name, counter.Value.ToString(CultureInfo.InvariantCulture));
                }
                writer.EndObject();

                writer.EndObject();
            }
            writer.EndArray();

            writer.EndObject();
            return ServiceHttpResponse.Json(HttpStatusCode.OK, writer.ToString());
        }
    }
}
