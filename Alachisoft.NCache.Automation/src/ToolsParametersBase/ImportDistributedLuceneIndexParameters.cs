/*
 * Carries the source and target cache names and their server addresses for importing distributed
 * Lucene indexes from one cache into another. Each of the four options is mandatory, validated as
 * non-empty, and takes pipeline input both by value and by property name. The CLIArgument
 * attributes here pass only a short name, a long name and help text.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ImportDistributedLuceneIndexParameters : ParameterBase
    {

        /// <summary>
        /// Every field starts empty, so a value read before binding is an empty string rather than
        /// null.
        /// </summary>
        private string _sourceCache = string.Empty;
        private string _targetCache = string.Empty;
        private string _targetCacheServer = string.Empty;
        private string _sourceCacheServer = string.Empty;
        private string _indexName = string.Empty;

        /// <summary>
        /// SourceCache and TargetCache share the same help message, so only the CLIArgument text
        /// tells source from target.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("sc", "source-cache", "Specifies the source cache name where distributed Lucene Indexes are located.")]
        public string SourceCache
        {
            get { return _sourceCache; }
            set { _sourceCache = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("tc", "target-cache", "Specifies the target cache name where distributed lucene index is supposed to be imported.")]
        public string TargetCache
        {
            get { return _targetCache; }
            set { _targetCache = value; }
        }

        /// <summary>
        /// Server and cache are given separately for each side, so source and target may sit on
        /// different servers.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Cache Server is the node name or ip address of Cache Server")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("tcs", "target-cache-server", "Specifies a server address where the target cache is located.")]
        public string TargetCacheServer
        {
            get { return _targetCacheServer; }
            set { _targetCacheServer = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
            HelpMessage = "Cache Server is the node name or ip address of Cache Server")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("scs", "source-cache-server", "Specifies the server address where source cache is located.")]
        public string SourceCacheServer
        {
            get { return _sourceCacheServer; }
            set { _sourceCacheServer = value; }
        }
    }
}
