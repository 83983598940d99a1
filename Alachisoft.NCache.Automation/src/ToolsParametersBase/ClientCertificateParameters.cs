/*
 * Holds the options for issuing a TLS client certificate: the server node it is issued against,
 * the output path, and whether an existing certificate is overwritten.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>Parameters of New-NCacheTlsCertificate: the node whose registration the certificate is issued against, and where it is written.</summary>
    public class ClientCertificateParameters : ParameterBase
    {
        /// <summary>
        /// Mandatory with no Position, so it must be passed by name.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies an NCache server node; the certificate is issued against the account that server is registered to.")]
        [CLIArgument("s", "server", "Specifies an NCache server node; the certificate is issued against the account that server is registered to.")]
        public string Server { get; set; }

        /// <summary>
        /// No initialiser, so it stays null when omitted; the help text names the installation's
        /// client certificate folder as the default in that case.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the file or folder the certificate is written to. The default is the client certificate folder of the installation.")]
        [CLIArgument("p", "path", "Specifies the file or folder the certificate is written to. The default is the client certificate folder of the installation.")]
        public string Path { get; set; }

        /// <summary>
        /// False unless named, so by default a certificate that already exists at the path is not
        /// replaced.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Replaces a certificate that already exists at the path.")]
        [CLIArgument("f", "force", "Replaces a certificate that already exists at the path.", false)]
        public SwitchParameter Force { get; set; }
    }
}
