using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Hands every batch of client metrics to one OTLP exporter per registered server, so that a
    /// client connected to several servers reports to each server's metrics endpoint.
    /// </summary>
    public class ClientMetricExporter : BaseExporter<Metric>
    {
        private readonly Dictionary<string, (Uri Endpoint, OtlpExportProtocol Protocol, OtlpMetricExporter Exporter)> _exporters =
            new Dictionary<string, (Uri, OtlpExportProtocol, OtlpMetricExporter)>();
        private readonly object _lock = new object();

        public ILogger Logger { get; set; }

        /// <summary>
        /// Reads a metrics endpoint: an absolute http or https URL, and the protocol "grpc" (the
        /// default when none is given) or "http/protobuf". False for anything else.
        /// </summary>
        public static bool TryGetEndpoint(string metrics, string protocol, out Uri endpoint, out OtlpExportProtocol exportProtocol)
        {
            exportProtocol = OtlpExportProtocol.Grpc;
            if (!Uri.TryCreate(metrics?.Trim(), UriKind.Absolute, out endpoint) || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            {
                endpoint = null;
                return false;
            }

            switch ((protocol ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "":
                case "grpc":
                    return true;
                case "http/protobuf":
                    exportProtocol = OtlpExportProtocol.HttpProtobuf;
                    return true;
                default:
                    endpoint = null;
                    return false;
            }
        }

        /// <summary>Reports to the endpoint for this server from now on; a server registered again with another endpoint moves to it.</summary>
        public void Register(string serverKey, Uri endpoint, OtlpExportProtocol protocol)
        {
            string key = serverKey ?? string.Empty;
            lock (_lock)
            {
                if (_exporters.TryGetValue(key, out var current))
                {
                    if (current.Endpoint == endpoint && current.Protocol == protocol) return;
                    current.Exporter.Dispose();
                }
                OtlpMetricExporter exporter = new OtlpMetricExporter(new OtlpExporterOptions { Endpoint = endpoint, Protocol = protocol });
                _exporters[key] = (endpoint, protocol, exporter);
            }
        }

        /// <summary>Stops reporting to the server's endpoint.</summary>
        public void ServerLost(string serverKey)
        {
            lock (_lock)
            {
                if (_exporters.Remove(serverKey ?? string.Empty, out var lost))
                    lost.Exporter.Dispose();
            }
        }

        public override ExportResult Export(in Batch<Metric> batch)
        {
            ExportResult result = ExportResult.Success;
            lock (_lock)
            {
                foreach (KeyValuePair<string, (Uri Endpoint, OtlpExportProtocol Protocol, OtlpMetricExporter Exporter)> entry in _exporters)
                {
                    if (entry.Value.Exporter.Export(batch) == ExportResult.Success) continue;
                    result = ExportResult.Failure;
                    Logger?.Error("ClientMetricExporter.Export", "Metrics could not be sent to " + entry.Value.Endpoint + ".");
                }
            }
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_lock)
                {
                    foreach (var entry in _exporters.Values) entry.Exporter.Dispose();
                    _exporters.Clear();
                }
            }
            base.Dispose(disposing);
        }
    }
}
