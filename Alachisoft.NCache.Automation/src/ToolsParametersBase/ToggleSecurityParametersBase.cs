/*
 * Server and Port read and write private fields so that they have defaults. The credential is an
 * auto-property and stays null when not given.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Management;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters shared by the cmdlets that turn a node's security on or off: the nodes, their
    /// management port, and the credentials of an administrator of those machines.
    /// </summary>
    public class ToggleSecurityParametersBase : ParameterBase
    {
        private string _server = string.Empty;
        /// <summary>
        /// The default is read from CacheConfigManager.NCacheTcpPort each time an instance is
        /// created, and a bound Port replaces it.
        /// </summary>
        private int _port = CacheConfigManager.NCacheTcpPort;

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies one or more comma separated servers where the NCache service is running.")]
        [CLIArgument("s", "server", "Specifies one or more comma separated servers where the NCache service is running.")]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which the NCache service is listening. The default is the management port of the service's settings.")]
        [CLIArgument("p", "port", "Specifies the port on which the NCache service is listening. The default is the management port of the service's settings.")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The alias lets the singular name bind as well. The Credential attribute lets PowerShell
        /// turn a plain user name into a PSCredential by prompting for the password.
        /// </summary>
        [Alias("MachineAdminCredential")]
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the credentials of an administrator of the server, checked by the server before security is changed.")]
        [Credential]
        public PSCredential MachineAdminCredentials { get; set; }
    }
}
