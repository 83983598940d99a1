/*
 * Holds the options of a command that lists cache keys, with each property exposed both as a
 * PowerShell parameter and as a command-line option. The properties pass straight through to
 * private fields. When nothing is supplied, the initializers give a limit of 1000 keys, an empty
 * filter and an empty server.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class DumpCacheKeysParameters : ParameterBase
    {
        /// <summary>
        /// This binds like the dump-data name: it is the first positional argument, it is accepted
        /// from the pipeline, and it is rejected only if it is bound as null or empty.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies name of the cache to be dumped. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the cache.", false, true)]
        public string Name
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// Stored as a long without bounds checks, so a count of 0 or a negative count is kept
        /// unchanged.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of keys. The default value is 1000.")]
        [CLIArgument("kc", "key-count", "Specifies the number of keys. The default value is 1000.", false)]
        public long KeyCount
        {
            get { return _keyCount; }
            set { _keyCount = value; }
        }

        /// <summary>
        /// Empty by default, meaning no substring was given. There is no validation, so an explicit
        /// empty string reads the same as an omitted filter.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the keys that contain this substring. By default it is empty.")]
        [CLIArgument("kf", "key-filter", "Specifies the keys that contain this substring. By default it is empty.", false)]
        public string KeyFilter
        {
            get { return _keyFilter; }
            set { _keyFilter = value; }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false, HelpMessage = "Specifies one or more server name(s) where the NCache service is running. The default is the local machine. Note: , separated server names are to be specified in case of multiple servers.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false)]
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

        private string _cacheId = "";
        private string _keyFilter = "";
        private long _keyCount = 1000L;
        private string _server = string.Empty;
    }
}
