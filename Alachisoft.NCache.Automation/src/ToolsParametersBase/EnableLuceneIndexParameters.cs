/*
 * Holds the cache name, server, port and Lucene index path for enabling Lucene indexing on a
 * cache. It uses the same Argument-attribute style as the disable command, with an extra IndexPath
 * property. Only the cache name is mandatory. IndexPath is optional for binding even though the
 * help text says some store types need it, so PowerShell never prompts for it.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class EnableLuceneIndexParameters : ParameterBase
    {
        string _cacheId = string.Empty;
        string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a Port value is bound.
        /// </summary>
        int _port = -1;
        /// <summary>
        /// Backs IndexPath and stays the empty string when no path is given.
        /// </summary>
        string _luceneIndexPath = string.Empty;




        /// <summary>
        /// Argument("", "") lists no switch text for the cache name; Position 0 lets it be given
        /// first without a name.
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
        /// Optional; a bound int replaces -1 unchanged.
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

        /// <summary>
        /// Optional at binding time, so a missing path reaches callers as an empty string instead
        /// of causing a prompt.
        /// </summary>
        [Parameter(Mandatory = false, 
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
        HelpMessage = "Specifies the path where lucene indexes will be stored. This parameter is required if the store type for this cache is 'Distributed Lucene with Persistence'.")]
        [Argument("/path", "/index-path", "-path", "--index-path")]
        public string IndexPath
        {
            get
            {
                return _luceneIndexPath;
            }

            set
            {
                _luceneIndexPath = value;
            }
        }
    }
}
