/*
 * Gathers the options for reloading saved cache data into a cache. These are the cache name, the
 * data path, items per bulk insert, tolerated errors, expiration handling and the server. Each
 * field initializer gives the value used when its option is omitted. For BulkSize, ErrorThreshhold
 * and Expiry, that same value is also passed to the CLIArgument attribute, so the PowerShell and
 * command-line defaults agree.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ReloadCacheDataParameters : ParameterBase
    {
        /// <summary>
        /// Positional at 0 but not mandatory. If a name is supplied it must be non-empty; otherwise
        /// the name reads as an empty string.
        /// </summary>
        [Parameter(Position = 0,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies name of the cache to be dumped.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n",
                     "name",
                     "Specifies the name of the cache.",
                     false,
                     true)]
        public string Name { get => _cacheId; set => _cacheId = value; }
        private string _cacheId = "";

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies backup path.")]
        [CLIArgument("p",
             "path",
             "Specifies restore path.",
             null,
             false)]
        public string Path { get => path; set => path = value; }
        /// <summary>
        /// Empty string when omitted. No existence or format check is made on the path here.
        /// </summary>
        private string path = "";

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies bulk insertion size during restore. Default: 1000.")]
        [CLIArgument("bs",
             "bulk-size",
             "Specifies bulk insertion size during restore. Default: 1000.",
             1000,
             false)]
        public long BulkSize { get => bulksize; set => bulksize = value; }
        /// <summary>
        /// Defaults to 1000 items per bulk insertion. The setter does no range check, so values
        /// such as 0 or negatives are stored as given.
        /// </summary>
        private long bulksize = 1000;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the number of errors that can be tolerated during backup or restore. Default: 1.")]
        [CLIArgument("et",
             "error-threshold",
             "Specifies the number of errors that can be tolerated during backup or restore. Default: 1.",
             1,
             false)]
        public long ErrorThreshhold { get => threshold; set => threshold = value; }
        /// <summary>
        /// Defaults to one tolerated error. No lower or upper bound is enforced here.
        /// </summary>
        private long threshold = 1;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the expiration policy with which the data is restored to cache. Default: Adjusted. [Options:] None, Adjusted, Asbefore.")]
        [CLIArgument("e",
             "expiry",
             "Specifies the expiration policy with which the data is restored to cache. Default: Adjusted. [Options:] None, Adjusted, Asbefore.",
             "adjusted",
             false)]
        public string Expiry { get => expiry; set => expiry = value; }
        /// <summary>
        /// A free-form string with no ValidateSet, so any text is accepted. Matching it against
        /// None, Adjusted or Asbefore, including their case, is left to whatever reads it. The
        /// default is the lowercase "adjusted".
        /// </summary>
        private string expiry = "adjusted";

        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies one or more server name(s) where the NCache service is running. The default is the local machine. Note: , separated server names are to be specified in case of multiple servers.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        private string _server = string.Empty;
    }
}
