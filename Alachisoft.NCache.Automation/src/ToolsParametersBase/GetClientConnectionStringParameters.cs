/*
 * Collects the inputs for generating a client connection section for one cache. Both the
 * PowerShell cmdlet binder and a command-line parser reading the CLIArgument names can fill it.
 * The class only stores what it is given: no member checks combinations of options or applies the
 * defaults the help text describes. Anything not supplied keeps its field default (empty strings,
 * a null server array, port -1, or null for the two nullable enums), so a reader can tell an
 * omitted option from one set explicitly.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class GetClientConnectionStringParameters : ParameterBase
    {
        private string _cacheId = string.Empty;
        private string[] _server;
        /// <summary>
        /// Starts at -1 rather than the 9800 named in the help text, so an omitted port can be told
        /// apart from an explicit 9800.
        /// </summary>
        private int _port = -1;
        /// <summary>
        /// Null means no endpoint type was supplied, which the help text treats as a direct
        /// connection to the servers.
        /// </summary>
        private ClientEndpointType? _endpointType;
        private string _customCertificatePath = string.Empty;
        /// <summary>
        /// Null means no format was supplied; nothing in this class chooses between Json and Xml.
        /// </summary>
        private ClientConfigurationFormat? _format;
        private string _path = string.Empty;

        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Because this is a string array, PowerShell binds several addresses from one argument
        /// list. ValidateNotNullOrEmpty then rejects a null or empty array, and any null or empty
        /// element, before the setter runs.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Server address(es) written into the generated section, each \"host\" or \"host:port\". Behind a load balancer (-EndpointType LoadBalancer) give the load balancer's address only.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Server address(es) written into the generated section, separated by commas. Behind a load balancer give the load balancer's address only.", false, true)]
        public string[] Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// The setter accepts any int, including zero or negative values; no range check is applied
        /// here.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Client port written into the generated section. Default 9800 (the client port configured on this machine when it runs the NCache service).")]
        [CLIArgument("p", "port", "Client port written into the generated section. Default 9800.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// UserId and Password are auto-properties with no CLIArgument attribute, unlike the
        /// neighbouring options, and start as null rather than empty.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "User id written into the generated section (security enabled cache).")]
        public string UserId { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Password written into the generated section.")]
        public string Password { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "How clients reach the cache servers: LoadBalancer when they connect through a load balancer (-Server is the load balancer's address). Omit for a direct connection to the servers (IP addresses or DNS names).")]
        [CLIArgument("et", "endpoint-type", "How clients reach the cache servers: LoadBalancer.", false, false)]
        public ClientEndpointType? EndpointType
        {
            get { return _endpointType; }
            set { _endpointType = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Path of the custom certificate the client application uses.")]
        [CLIArgument("ccp", "mtlscertificate", "Path of the custom certificate the client application uses.", false, false)]
        public string CustomCertificatePath
        {
            get { return _customCertificatePath; }
            set { _customCertificatePath = value; }
        }

        /// <summary>
        /// A SwitchParameter reads as false when the switch is absent and true when present, so
        /// UseGmsa and Flat need no backing default.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Switches the client to gMSA authentication instead of user credentials.")]
        [CLIArgument("gmsa", "use-gmsa", "Switches the client to gMSA authentication instead of user credentials.", true, false)]
        public SwitchParameter UseGmsa { get; set; }

        [Parameter(Mandatory = false, HelpMessage = "JSON only: generates the flat single cache form instead of keying the entry by cache name.")]
        [CLIArgument("f", "flat", "JSON only: generates the flat single cache form instead of keying the entry by cache name.", true, false)]
        public SwitchParameter Flat { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Configuration file format: Json for the \"ncache\" section of appsettings.json (default), Xml for the <ncache> section of app.config / web.config (includes the <configSections> registration). A -Path ending in .config implies Xml.")]
        [CLIArgument("fmt", "format", "Json (appsettings.json section, default) or Xml (app.config / web.config section).", false, false)]
        public ClientConfigurationFormat? Format
        {
            get { return _format; }
            set { _format = value; }
        }

        /// <summary>
        /// Stays empty when omitted, which the help text ties to console output instead of a file
        /// merge. Its CLIArgument carries an empty short name alongside the long name path.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Path of an appsettings.json (or app.config / web.config with -Format Xml) file to merge the entry into. Other sections in the file are preserved. When omitted, the entry is written to the console.")]
        [CLIArgument("", "path", "Path of an appsettings.json or app.config / web.config file to merge the entry into.", false, false)]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
    }
}
