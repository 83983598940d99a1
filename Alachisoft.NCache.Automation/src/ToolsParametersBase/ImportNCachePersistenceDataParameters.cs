/*
 * Carries the inputs for importing persistence data into a cache: the cache name, the servers, a
 * port, a file path and an optional credential for reaching that path. Command-line names come
 * from ArgumentAttribute in its slash and dash forms rather than from CLIArgument. Servers is a
 * single string, so several servers arrive as one comma-separated value, as the help text shows;
 * splitting it is left outside this class.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{

    public class ImportNCachePersistenceDataParameters : ParameterBase
    {
        private string _path = string.Empty;
        private string _cacheServer = string.Empty;
        /// <summary>
        /// -1 marks a port that was not given, distinct from the 9803 in the help text.
        /// </summary>
        private int _port = -1;
        private string _cacheName = string.Empty;

        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [ArgumentAttribute("", "")]
        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        [ArgumentAttribute("/s", "/server", "-s", "--server")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [ValidateNotNullOrEmpty]
        public string Servers
        {
            get { return _cacheServer; }
            set { _cacheServer = value; }
        }
        [ArgumentAttribute("/p", "/port", "-p", "--port")]

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
             ValueFromPipeline = true,
             HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// The property is named UNCPath while its switch names use filepath; both map to the field
        /// _path.
        /// </summary>
        [ArgumentAttribute("/fp", "/filepath", "-fp", "--filepath")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Name for the output file")]
        [ValidateNotNullOrEmpty]
        public string UNCPath
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// The Credential attribute lets a plain user name be passed, which PowerShell turns into a
        /// PSCredential by prompting for the password. ValidateNotNullOrEmpty rejects an explicit
        /// null.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true,
        ValueFromPipeline = true, HelpMessage = "Specifies a user account that has read and write permissions to both persistence store as well as on the -UNCPath.")]
        [ValidateNotNullOrEmpty]
        [Credential]
        public PSCredential UNCPathCredentials { get; set; }
    }
}
