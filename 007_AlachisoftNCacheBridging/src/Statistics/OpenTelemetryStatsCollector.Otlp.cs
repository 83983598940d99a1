using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using OpenTelemetry.Exporter;

namespace Alachisoft.NCache.Bridging.Statistics
{
    public partial class OpenTelemetryStatsCollector
    {
        /// <summary>
        /// The exporter's endpoint and protocol from the settings: an absolute endpoint URI or the
        /// "host:port" the tools write (http, or https for "Https"), and "grpc" (the default),
        /// "http/protobuf" ("HttpProtobuf") or "Https". False when either is unusable.
        /// </summary>
        private static bool GetOtlpConfiguration(OpenTelemetryConfig config, out Uri endpoint, out OtlpExportProtocol protocol)
        {
            protocol = OtlpExportProtocol.Grpc;
            string kind = (config?.Protocol ?? "grpc").Trim().ToLowerInvariant();
            string address = config?.Endpoint;
            if (address != null && !address.Contains("://"))
                address = (kind == "https" ? "https://" : "http://") + address;
            if (config == null || !Uri.TryCreate(address, UriKind.Absolute, out endpoint))
            {
                endpoint = null;
                return false;
            }
            switch (kind)
            {
                case "grpc": return true;
                case "http/protobuf": case "httpprotobuf": case "https": protocol = OtlpExportProtocol.HttpProtobuf; return true;
                default: return false;
            }
        }
    }
}
