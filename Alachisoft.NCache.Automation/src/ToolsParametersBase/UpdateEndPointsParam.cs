/*
 * Carries the end-point mapping values bound by Set-NCacheEndPointMapping. Both end points are
 * mandatory strings, stored as given. Servers and Port are optional and keep their field defaults
 * when omitted.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Options of Set-NCacheEndPointMapping: the internal and external end points ("ip:port,port",
    /// ports paired by position), the nodes whose mapping is written (the local machine when none
    /// is given) and their management port (-1: the install's).
    /// </summary>
    public class UpdateEndPointsParam : ParameterBase
    {
        /// <summary>
        /// The value is empty rather than null until bound, and nothing here parses or checks the
        /// ip:port,port form.
        /// </summary>
        private string _internalEndPoints = string.Empty;
        private string _externalEndPoints = string.Empty;
        /// <summary>
        /// This is null when no servers are bound. PowerShell fills the array from a
        /// comma-separated list such as a,b, which gives two elements.
        /// </summary>
        private string[] _servers;
        private int _port = -1;

        /// <summary>
        /// Ports are mapped by position. For example, ports 9800,8250 internally and 19800,18250
        /// externally pair 9800 with 19800 and 8250 with 18250.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the internal end point of the server as ip:port[,port...].")]
        [CLIArgument("ie", "internal-endpoints", "Specifies the internal end point of the server as ip:port[,port...].", null, true)]
        public string InternalEndPoints
        {
            get { return _internalEndPoints; }
            set { _internalEndPoints = value; }
        }

        /// <summary>
        /// The help asks for the same number of ports as the internal end point, and this class
        /// does not compare the counts.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the external end point the internal one is mapped to, as ip:port[,port...], with as many ports.")]
        [CLIArgument("ee", "external-endpoints", "Specifies the external end point the internal one is mapped to, as ip:port[,port...], with as many ports.", null, true)]
        public string ExternalEndPoints
        {
            get { return _externalEndPoints; }
            set { _externalEndPoints = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the servers whose end-point mapping is updated. The default is the local machine.")]
        [CLIArgument("s", "servers", "Specifies the servers whose end-point mapping is updated. The default is the local machine.", null, false)]
        public string[] Servers
        {
            get { return _servers; }
            set { _servers = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
