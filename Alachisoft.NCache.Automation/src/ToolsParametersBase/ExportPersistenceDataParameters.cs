/*
 * Declares the inputs of the Export-NCacheNoSQLData cmdlet. Each property is marked both for
 * PowerShell binding and, with its switch names, for the command-line argument parser. Defaults
 * mean "not given": an empty server list makes the cmdlet use one default server, port -1 selects
 * a default port, and the format is Binary unless set.
 */
using System.Management.Automation;
using System.Security;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ExportPersistenceDataParameters : ParameterBase
    {
        private string _path = string.Empty;
        private PSCredential _credential;
        /// <summary>
        /// The backing field is nullable but starts as Binary, and the setter only takes a
        /// non-nullable value, so the getter's .Value always has a value.
        /// </summary>
        private EXIMFormat? _format = EXIMFormat.Binary;
        private string _cacheServer = string.Empty;
        /// <summary>
        /// -1 marks a port that was not given; the cmdlet then picks the TCP or HTTP default port.
        /// </summary>
        private int _port = -1;
        private string _cacheName = string.Empty;

        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        /// <summary>
        /// Comma-separated names or addresses, split by ToolsUtil.GetServers; the cmdlet tries them
        /// in order until one passes its write-access check.
        /// </summary>
        [Argument("/s", "/server", "-s", "--server")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [ValidateNotNullOrEmpty]
        public string Servers
        {
            get { return _cacheServer; }
            set { _cacheServer = value; }
        }

        [Argument("/p", "/port", "-p", "--port")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }


        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Format of data in the output file")]
        [ValidateNotNullOrEmpty]
        [Argument("/f", "/format", "-f", "--format")]
        public EXIMFormat Format
        {
            get { return _format.Value; }
            set { _format = value; }
        }

        /// <summary>
        /// Mandatory target path; the cmdlet checks it is non-empty, and the chosen server
        /// validates write access to it before exporting.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "SName for the output file")]
        [ValidateNotNullOrEmpty]
        [Argument("/fp", "/filepath", "-fp", "--filepath")]
        public string UNCPath
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Optional; its user name and plain-text password go to the write-access check and the
        /// export call, otherwise both are left empty.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a user account that has read and write permissions to both NoSQL database as well as on the -UNCPath.")]
        [ValidateNotNullOrEmpty]
        [Credential()]
        public PSCredential UNCPathCredentials { get; set; }
    }
}
