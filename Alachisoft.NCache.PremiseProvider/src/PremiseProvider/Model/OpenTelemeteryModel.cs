/*
 * Holds OpenTelemetry exporter settings for metrics and logs, and validates and rewrites collector
 * endpoints. ValidateAnyEndpoint and ValidateEndpoint report problems as a message string and
 * return null when the input is acceptable. ParseEndpoint signals problems by throwing
 * ArgumentException, and BuildEndpoint lets that exception escape. Both ValidateEndpoint and
 * BuildEndpoint trim and parse through ParseEndpoint, so an endpoint that passes validation also
 * parses in BuildEndpoint.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    [Serializable]
    public class OpenTelemeteryModel
    {
        public const string DefaultProtocol = "HttpProtobuf";
        public const string NoEndpointMessage = "Enter at least one endpoint (Metrics or Logs) to enable OpenTelemetry.";

        public bool EnableOpenTelemetry { get; set; }
        public bool EnableOpenTelemetryForClient { get; set; }

        public string MetricsProtocol { get; set; }
        public string MetricsEndpoint { get; set; }

        public string LogsProtocol { get; set; }
        public string LogsEndpoint { get; set; }

        public string ValidateAnyEndpoint()
        {
            // Returns null when telemetry is disabled or when at least one endpoint is non-blank.
            // Only an enabled model with both endpoints blank gets the message.
            if (!EnableOpenTelemetry || !string.IsNullOrWhiteSpace(MetricsEndpoint) ||
                !string.IsNullOrWhiteSpace(LogsEndpoint))
            {
                return null;
            }
            return NoEndpointMessage;
        }

        public static string ProtocolOrDefault(string protocol)
        {
            return string.IsNullOrWhiteSpace(protocol)
                ? DefaultProtocol
                : protocol.Trim();
        }

        public static string ValidateEndpoint(string endpoint)
        {
            // A blank endpoint counts as valid here; requiring at least one endpoint is handled by
            // ValidateAnyEndpoint.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return null;
            }
            try
            {
                ParseEndpoint(endpoint);
                return null;
            }
            catch (ArgumentException)
            {
                return "Specify a valid endpoint, for example localhost:4318 or 203.0.113.10:4318.";
            }
        }

        private static Uri ParseEndpoint(string endpoint)
        {
            string value = endpoint.Trim();
            bool hasScheme = value.IndexOf("://", StringComparison.Ordinal) >= 0;
            // A value without a scheme must be host:port with 1 to 5 digits. The host is either a
            // bracketed literal or text containing no colon, slash, question mark or hash. For
            // example, localhost:4318 passes, while bare localhost and an unbracketed
            // 2001:db8::1:4318 both fail.
            if (!hasScheme && !Regex.IsMatch(value, @"^(\[[^\]]+\]|[^:/?#]+):[0-9]{1,5}(?:[/?#]|$)"))
            {
                throw new ArgumentException("Specify a host and port.");
            }
            if (!Uri.TryCreate(hasScheme ? value : "http://" + value, UriKind.Absolute, out var parsed) ||
                string.IsNullOrEmpty(parsed.Host) ||
                parsed.Port < 1 || parsed.Port > 65535 ||
                !string.IsNullOrEmpty(parsed.UserInfo) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("The stored OpenTelemetry collector endpoint is invalid: " + endpoint);
            }
            return parsed;
        }

        /// <summary>
        /// Resolves a stored endpoint for delivery on a particular node.
        /// An endpoint whose host is "localhost" gets the node's IP as its host;
        /// other endpoints are returned unchanged.
        /// </summary>
        public static string BuildEndpoint(string nodeIp, string endpoint)
        {
            // A blank endpoint yields an empty string rather than null.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return string.Empty;
            }
            string value = endpoint.Trim();
            // Throws ArgumentException for a malformed endpoint. Only a host equal to localhost,
            // ignoring case, is rewritten.
            if (!ParseEndpoint(value).Host.Equals(
                "localhost",
                StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
            // nodeIp is checked only when a rewrite is needed, so an invalid node IP is never
            // noticed for endpoints with other hosts.
            if (!IPAddress.TryParse(nodeIp, out IPAddress parsed))
            {
                throw new ArgumentException("Provide a valid node IP address.");
            }
            // IPv6 addresses are bracketed so the port separator stays unambiguous; for example,
            // ::1 becomes [::1].
            string host = parsed.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + parsed + "]" : parsed.ToString();
            // The host starts right after :// when a scheme is present, and at index 0 otherwise.
            int schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
            schemeEnd = schemeEnd < 0 ? 0 : schemeEnd + 3;
            return value.Substring(0, schemeEnd) + host + value.Substring(schemeEnd + "localhost".Length);
        }
    }
}
