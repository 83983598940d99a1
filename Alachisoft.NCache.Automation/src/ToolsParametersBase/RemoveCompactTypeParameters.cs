/*
 * Holds the cache name, class, server and port for removing a class from compact serialization on
 * a cache. Only CacheName is mandatory, positional and validated. Class, Server and Port are
 * optional and keep their empty-string or -1 defaults when they are not bound. Each property wraps
 * a private field and carries a Parameter attribute and a CLIArgument attribute.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveCompactTypeParameters : ParameterBase
    {

        private string _AssemblyPath = string.Empty;
        private string _class = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound.
        /// </summary>
        private int _port = -1;



        /// <summary>
        /// Accepts whole pipeline objects and position 0; ValidateNotNullOrEmpty rejects an empty
        /// name before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = true,
            HelpMessage = "Specifies the name of the cache for which compact type will be removed.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }


        /// <summary>
        /// Optional, so the class name can reach callers as an empty string; nothing here checks
        /// its form.
        /// </summary>
        [Parameter(
            ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies the class for removing from compact seriallization.")]
        [CLIArgument("c", "class", "Specifies the class for removing from compact seriallization.", null, false)]
        public string Class
        {
            get { return _class; }
            set { _class = value; }
        }

        [Parameter(
             ValueFromPipelineByPropertyName = true,
        HelpMessage = "  Specifies the NCache server IP.")]
        [CLIArgument("s", "server", "  Specifies the NCache server IP.", null, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        /// <summary>
        /// Optional; any bound int is stored unchanged.
        /// </summary>
        [Parameter(
            ValueFromPipelineByPropertyName = true,
        HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", null, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

    }
}
