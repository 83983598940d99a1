/*
 * Collects the OpenTelemetry settings for a server: whether publishing is on, and whether
 * connected clients also publish metrics. It also holds separate endpoint and protocol values for
 * metrics and for logs. Every parameter is optional, and none takes a piped value directly; a
 * piped object can fill them only through matching property names. The nullable properties start
 * as null, so a caller can tell a value that was never supplied from one that was chosen. The
 * string endpoints start empty instead.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class OpenTelemetryParamter : ParameterBase
    {
        /// <summary>
        /// Nullable and null by default, so an omitted -Enabled can be told apart from any supplied
        /// state value.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies whether OpenTelemetry telemetry publishing is enabled.")]
        [CLIArgument("otele",
                     "openTelemtry-enabled",
                     "Specifies whether OpenTelemetry telemetry publishing is enabled.",
                     null,
                     false)]
        public OpenTelemetryState? Enabled { get => _enabled; set => _enabled = value; }

        private OpenTelemetryState? _enabled = null;

        /// <summary>
        /// A switch backed by a bool that is false unless -ClientEnabled appears. Unlike Enabled,
        /// it cannot express "not supplied" separately from false.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies whether OpenTelemetry metrics publishing is also enabled for clients connected to this server.")]
        [CLIArgument("ce",
                     "clientEnabled",
                     "Specifies whether OpenTelemetry metrics publishing is also enabled for clients connected to this server.",
                     null,
                     false)]
        public SwitchParameter ClientEnabled { get => _clientEnabled; set => _clientEnabled = value; }

        private bool _clientEnabled = false;

        /// <summary>
        /// Empty string when omitted. No format check is made here, so the endpoint text is passed
        /// on exactly as typed.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the OpenTelemetry metrics endpoint.")]
        [CLIArgument("otelmep",
                     "openTelemtryMetrics-endpoint",
                     "Specifies the OpenTelemetry metrics endpoint.",
                     null,
                     false)]
        public string MetricsEndpoint { get => _metricsEndpoint; set => _metricsEndpoint = value; }

        private string _metricsEndpoint = string.Empty;

        /// <summary>
        /// Kept apart from MetricsEndpoint, so metrics and logs can point at different endpoints.
        /// Empty when omitted.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the OpenTelemetry logs endpoint.")]
        [CLIArgument("otellog",
                     "openTelemtrylog-endpoint",
                     "Specifies the OpenTelemetry logs endpoint.",
                     null,
                     false)]
        public string LogsEndpoint { get => _logsEndpoint; set => _logsEndpoint = value; }

        private string _logsEndpoint = string.Empty;

        /// <summary>
        /// Null when omitted, the same as Enabled, so an unspecified metrics protocol can be told
        /// apart from a chosen one.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the OpenTelemetry metrics protocol.")]
        [CLIArgument("otelmp",
                     "openTelemtryMetrics-protocol",
                     "Specifies the OpenTelemetry metrics protocol.",
                     null,
                     false)]
        public OpenTelemetryProtocol? MetricsProtocol { get => _metricsProtocol; set => _metricsProtocol = value; }

        private OpenTelemetryProtocol? _metricsProtocol = null;

        /// <summary>
        /// The logs counterpart of MetricsProtocol, stored separately so the two signals may use
        /// different protocols. Also null when omitted.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the OpenTelemetry logs protocol.")]
        [CLIArgument("otellp",
                     "openTelemtrylog-protocol",
                     "Specifies the OpenTelemetry logs protocol.",
                     null,
                     false)]
        public OpenTelemetryProtocol? LogsProtocol { get => _logsProtocol; set => _logsProtocol = value; }

        private OpenTelemetryProtocol? _logsProtocol = null;

        /// <summary>
        /// Not mandatory, yet ValidateNotNullOrEmpty refuses an empty string whenever the parameter
        /// is given. The whole text, commas included, is stored as one string and is not split
        /// here.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        [ValidateNotNullOrEmpty]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;


    }


}
