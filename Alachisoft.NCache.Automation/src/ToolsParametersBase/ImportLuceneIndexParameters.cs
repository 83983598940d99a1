/*
 * Holds the source index path, cache name and server for importing a Lucene index into a cache.
 * All three are mandatory, validated as non-null and non-empty, and accept whole pipeline objects
 * as well as same-named properties. None is positional, so each value must be named or come
 * through the pipeline.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ImportLuceneIndexParameters : ParameterBase
    {
        /// <summary>
        /// Backs the Path property, whose name differs from this field's.
        /// </summary>
        string _sourceIndexPath = string.Empty;
        string _cacheName = string.Empty;
        string _server = string.Empty;
        /// <summary>
        /// The CLI short name here is "p", which other parameter classes use for port; this class
        /// has no port property.
        /// </summary>
        [Parameter( Mandatory = true,
                   ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                    HelpMessage = "Specifies lucene index path.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("p", "path", "Specifies lucene index path.", null, false)]
        public string Path

        {
            get
            {
                return _sourceIndexPath;
            }

            set
            {
                _sourceIndexPath = value;
            }
        }

        /// <summary>
        /// Not positional, unlike the cache-name properties of the other commands, so it must be
        /// named or piped.
        /// </summary>
        [Parameter(Mandatory = true,
                  ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get
            {
                return _cacheName;
            }

            set
            {
                _cacheName = value;
            }
        }

        /// <summary>
        /// ValidateNotNullOrEmpty means an empty server name is refused at binding instead of being
        /// stored.
        /// </summary>
        [Parameter(Mandatory = true, 
            ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
        HelpMessage = "Cache Server is the node name or ip address of Cache Server")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", null, false)]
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
    }
}
