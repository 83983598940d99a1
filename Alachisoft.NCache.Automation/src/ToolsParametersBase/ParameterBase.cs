/*
 * Adds connection security inputs to the inherited common parameters, and every parameter class
 * deriving from this one shares them. The inputs are a client certificate path and key password
 * for mutual TLS, and a credential for servers with security enabled. The two TLS properties have
 * no field of their own; they forward to members inherited from CommonParametersBase, so anything
 * bound here is also visible through the base class.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ParameterBase : CommonParametersBase
    {

        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the client certificate presented to the NCache server when it requires mutual TLS: a PEM file with the private key, the certificate and any intermediates (New-NCacheClientCertificate issues one). Needed only when running from a machine without an NCache server installation; on a server node the node's own certificate is used. Without it the connection uses one-way TLS.")]
        [ValidateNotNullOrEmpty]
        [ResolveTlsCertPath]
        [ValidateTlsCertPath]
        [CLIArgument("tcp",
            "tls-cert-path",
            "Specifies the client certificate presented to the NCache server when it requires mutual TLS: a PEM file with the private key, the certificate and any intermediates (New-NCacheClientCertificate issues one). Needed only when running from a machine without an NCache server installation; on a server node the node's own certificate is used. Without it the connection uses one-way TLS.",
            false, false)]
        public string TlsCertPath
        {
            // Forwards to the inherited TlsCertificatePathCore, so a value bound through this
            // parameter and one set through the base class share the same storage.
            get => TlsCertificatePathCore;
            set => TlsCertificatePathCore = value;
        }

        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the password of the private key in the PEM file given with -TlsCertPath, when that key is encrypted. Not needed for an unencrypted key.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("tcpw",
            "tls-cert-password",
            "Specifies the password of the private key in the PEM file given with -TlsCertPath, when that key is encrypted. Not needed for an unencrypted key.",
            false, false)]
        public string TlsCertPassword
        {
            // Also forwards to an inherited member, TlsCertificatePasswordCore. The key password
            // is held there as a plain string rather than a SecureString.
            get => TlsCertificatePasswordCore;
            set => TlsCertificatePasswordCore = value;
        }

        /// <summary>
        /// The Credential attribute lets PowerShell turn a bare user name into a PSCredential by
        /// prompting for the password.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the user credentials used to authorize the user for this operation. It is required in case security is enabled on Cache Server. The password must be the same as the active directory user password. The user-id must be the same as the active directory user - id prefixed with the domain name .")]
        [ValidateNotNullOrEmpty]
        [Credential]
        public PSCredential Credentials { get; set; }

        /// <summary>
        /// Both properties yield null when no credential was bound, because of the null-conditional
        /// operator, instead of throwing. Password unwraps the secure password into plain text
        /// through GetNetworkCredential.
        /// </summary>
        internal string UserId => Credentials?.UserName;
        internal string Password => Credentials?.GetNetworkCredential().Password;
    }
}
