/*
 * Holds the settings of a cache performance test: the target cache and servers, how long to run,
 * and the load shape, that is, thread count, item size, reads per write and item expiration. Each
 * setting binds from PowerShell by name or from CLI arguments.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for measuring a cache's performance: threads that each write an item and read it
    /// back ReadWriteRatio times, for Duration seconds.
    /// </summary>
    public class AddPerformanceParameters : ParameterBase
    {
        /// <summary>
        /// Only the cache name can be passed by position. All the other parameters must be named.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", null, true)]
        public string CacheName { get; set; }

        /// <summary>
        /// Server is mandatory and must not be empty, so the empty initializer only matters when
        /// the object is filled from code.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies one or more comma separated server names where the NCache service is running.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies one or more comma separated server names where the NCache service is running.", null, true)]
        public string Server { get; set; } = string.Empty;

        /// <summary>
        /// No validation attribute restricts the numeric parameters, so zero or negative values
        /// still bind.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the duration of the test in seconds. The default is 60.")]
        [CLIArgument("d", "duration", "Specifies the duration of the test in seconds. The default is 60.", null, false)]
        public int Duration { get; set; } = 60;

        /// <summary>
        /// With the default of 1, each write is followed by one read.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of reads done after each write. The default is 1.")]
        [CLIArgument("rwr", "read-write-ratio", "Specifies the number of reads done after each write. The default is 1.", null, false)]
        public int ReadWriteRatio { get; set; } = 1;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the size in bytes of each item. The default is 1024.")]
        [CLIArgument("os", "object-size", "Specifies the size in bytes of each item. The default is 1024.", null, false)]
        public int ObjectSize { get; set; } = 1024;

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of threads. The default is 1.")]
        [CLIArgument("tc", "thread-count", "Specifies the number of threads. The default is 1.", null, false)]
        public int ThreadCount { get; set; } = 1;

        /// <summary>
        /// This is a double, so fractional seconds such as 15.5 bind, unlike the integer
        /// parameters.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the absolute expiration of each item in seconds, at least 15. The default is 300.")]
        [CLIArgument("ae", "absolute-expiration", "Specifies the absolute expiration of each item in seconds, at least 15. The default is 300.", null, false)]
        public double AbsoluteExpiration { get; set; } = 300;
    }
}
