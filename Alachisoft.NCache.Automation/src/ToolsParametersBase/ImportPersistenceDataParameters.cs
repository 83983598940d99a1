/*
 * Declares the inputs for importing NoSQL persistence data. They match the export set without a
 * format: cache name, server list, port, path and optional credentials. Each property carries both
 * PowerShell binding attributes and command-line switch names for the argument parser.
 */
using System.Management.Automation;
using System.Security;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsOutput;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ImportPersistenceDataParameters : ParameterBase
    {
        private string _path = string.Empty;
        private string _cacheServer = string.Empty;
        /// <summary>
        /// -1 marks a port that was not given, as in the other persistence parameter sets.
        /// </summary>
        private int _port = -1;
        private string _cacheName = string.Empty;

        /// <summary>
        /// Position 0 lets the cache name be given in PowerShell without naming the parameter.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        /// <summary>
        /// Comma-separated server names or addresses; empty means none were given.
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

        /// <summary>
        /// Mandatory file path, validated as non-empty by PowerShell binding.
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
        /// Optional account for the path; when absent, no credentials are available from this
        /// property.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a user account that has read and write permissions to both NoSQL database as well as on the -UNCPath.")]
        [ValidateNotNullOrEmpty]
        [Credential()]
        public PSCredential UNCPathCredentials { get; set; }
    }
}
