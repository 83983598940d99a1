/*
 * Holds the cache name, server and port for disabling Lucene indexing on a cache. Instead of
 * CLIArgument it tags properties with Argument attributes that list slash and dash forms of each
 * switch. Only the cache name is mandatory and positional; server and port keep an empty string
 * and -1 when they are not bound.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class DisableLuceneIndexParameters : ParameterBase
    {
        string _cacheId = string.Empty;
        string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound.
        /// </summary>
        int _port = -1;



        /// <summary>
        /// Passes two empty strings to Argument, so no switch text is listed for the cache name,
        /// unlike Server and Port. Position 0 lets it be given as the first unnamed argument.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies the name of the cache.")]
        [Argument("", "")]
        public string CacheName
        {
            get
            {
                return _cacheId;
            }

            set
            {
                _cacheId = value;
            }
        }

        [Parameter(Mandatory = false, 
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
        HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [Argument("/s", "/server", "-s", "--server")]
        public string Server
        {
            get
            {
                return _server;
            }

            set
            {
                _server = value;
            }
        }


        /// <summary>
        /// Optional; any bound int replaces the -1 default with no range check.
        /// </summary>
        [Parameter(Mandatory = false, 
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [Argument("/p", "/port", "-p", "--port")]
        public int Port
        {
            get
            {
                return _port;
            }

            set
            {
                _port = value;
            }
        }
    }
}
