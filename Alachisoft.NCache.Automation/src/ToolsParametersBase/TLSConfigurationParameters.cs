/*
 * Defines two parameter sets for the TLS cmdlets. The base class carries only the node list, and
 * the derived class adds the settings used when TLS is turned on, so turning TLS off binds fewer
 * values. Every property is optional. Unbound strings read as null, except ProtocolVersion, which
 * starts as auto.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for turning TLS off: the nodes to change, separated by commas; none means this
    /// machine, changed locally.
    /// </summary>
    public class TLSConfigurationParameterBase : ParameterBase
    {
        /// <summary>
        /// Node is an auto-property, so it is null rather than empty when no node is given. The
        /// list stays one comma-separated string here.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the nodes, separated by commas, to change through their NCache service. The default is the local machine.")]
        [CLIArgument("n", "node", "Specifies the nodes, separated by commas, to change through their NCache service. The default is the local machine.", null, false)]
        public string Node { get; set; }
    }

    /// <summary>Parameters for turning TLS on.</summary>
    public class TLSConfigurationParameters : TLSConfigurationParameterBase
    {
        private string _protocolVersion = "auto";

        /// <summary>
        /// The text is kept as given; nothing in this class checks it against tls12, tls13 or auto.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the TLS protocol version: tls12, tls13 or auto. The default is auto.")]
        [CLIArgument("pv", "protocol-version", "Specifies the TLS protocol version: tls12, tls13 or auto. The default is auto.", "auto", false)]
        public string ProtocolVersion
        {
            get { return _protocolVersion; }
            set { _protocolVersion = value; }
        }

        /// <summary>
        /// A switch parameter is false unless it is named on the command line, so mutual TLS stays
        /// off by default.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Requires clients to present a certificate (mutual TLS).")]
        [CLIArgument("mt", "use-mutual-tls", "Requires clients to present a certificate (mutual TLS).", false, false)]
        public SwitchParameter UseMutualTls { get; set; }

        /// <summary>
        /// This is null unless given, and the password below goes with the key in this file.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies a PEM file with the private key, the leaf certificate and any intermediates to use instead of a provisioned certificate.")]
        [CLIArgument("ccp", "custom-certificate-path", "Specifies a PEM file with the private key, the leaf certificate and any intermediates to use instead of a provisioned certificate.", null, false)]
        public string CustomCertificatePath { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the password of the private key in the custom certificate file.")]
        [CLIArgument("ccpw", "custom-certificate-password", "Specifies the password of the private key in the custom certificate file.", null, false)]
        public string CustomCertificatePassword { get; set; }

        /// <summary>
        /// Force is false unless the switch is present.
        /// </summary>
        [Parameter(Mandatory = false, HelpMessage = "Restarts without asking for confirmation.")]
        [CLIArgument("f", "force", "Restarts without asking for confirmation.", false, false)]
        public SwitchParameter Force { get; set; }
    }
}
