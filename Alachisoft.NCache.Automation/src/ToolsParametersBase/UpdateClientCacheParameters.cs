/*
 * Collects what Update-ClientCache binds, from PowerShell by property name or from the command
 * line. Only CacheName is required. Every other property is null until given, which is how an
 * omitted setting is told apart from one set to zero or false. Numbers use nullable types for
 * this, and strings are null when omitted.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters of Update-ClientCache. Every setting is optional and left unchanged when omitted;
    /// the true/false ones arrive as text and the cmdlet parses them.
    /// </summary>
    public class UpdateClientCacheParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 lets the cache name come first without its parameter name, and PowerShell
        /// rejects a null or empty value.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the clustered cache whose client cache is updated.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the clustered cache whose client cache is updated.", false, true)]
        public string CacheName { get; set; }

        /// <summary>
        /// This is an auto-property, so an omitted server is null rather than an empty string.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server { get; set; }

        /// <summary>
        /// The type is nullable so that an omitted port stays null instead of reading as 0.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which NCache server is listening.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening.", false, false)]
        public int? Port { get; set; }

        /// <summary>
        /// This is kept as the text the user typed, for example "true"; nothing here checks that it
        /// parses.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Enables (true) or disables (false) the client cache.")]
        [CLIArgument("e", "enable", "Enables (true) or disables (false) the client cache.", false, false)]
        public string Enable { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies whether the client cache evicts items when it is full (true) or not (false).")]
        [CLIArgument("ev", "eviction", "Specifies whether the client cache evicts items when it is full (true) or not (false).", false, false)]
        public string Eviction { get; set; }

        /// <summary>
        /// Per the help, a value of 512 is taken as 512 MB, and null leaves the size out of the
        /// update.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the size (MB) of the client cache.")]
        [CLIArgument("", "size", "Specifies the size (MB) of the client cache.", false, false)]
        public long? Size { get; set; }

        /// <summary>
        /// The value is in seconds, per the help, and null keeps the setting out of the update.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the interval (seconds) at which the client cache polls the cache for changes.")]
        [CLIArgument("pi", "polling-interval", "Specifies the interval (seconds) at which the client cache polls the cache for changes.", false, false)]
        public int? ClientPollingInterval { get; set; }

        /// <summary>
        /// Per the help, this applies only to Full-Data client caches. Like Enable, it stays text
        /// such as "true" until the cmdlet parses it.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Full-Data client cache: throw an exception (true) when querying a partially loaded dataset.")]
        [CLIArgument("sqlquery", "failQueryOnPartialDataset", "Full-Data client cache: throw an exception (true) when querying a partially loaded dataset.", false, false)]
        public string FailQueryOnPartialDataset { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Full-Data client cache: return a cache miss (true) for any key not found in the client cache.")]
        [CLIArgument("l2fallback", "disableL2FallbackOnMiss", "Full-Data client cache: return a cache miss (true) for any key not found in the client cache.", false, false)]
        public string DisableL2FallbackOnMiss { get; set; }

        /// <summary>
        /// The value is taken as a percentage; nothing here limits it to the range 0 through 100.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Full-Data client cache: the percentage of room after which data types that lost data to eviction are reloaded.")]
        [CLIArgument("drt", "data-reload-threshold", "Full-Data client cache: the percentage of room after which data types that lost data to eviction are reloaded.", false, false)]
        public int? DataReloadThreshold { get; set; }
    }
}
