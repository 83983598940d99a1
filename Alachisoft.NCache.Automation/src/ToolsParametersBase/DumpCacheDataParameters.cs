/*
 * Holds the options of a cache dump command, and the attribute on each property exposes it both as
 * a PowerShell cmdlet parameter and as a command-line option. Each property only passes through to
 * a private field, so the field initializers are the values read back when an option is not
 * supplied. No property checks ranges or formats, so values reach the reader exactly as they were
 * bound.
 */
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class DumpCacheDataParameters : ParameterBase
    {
        /// <summary>
        /// Position 0 lets the cache name be given first without its parameter name, and
        /// ValueFromPipeline lets a piped string bind here. ValidateNotNullOrEmpty rejects null or
        /// an empty string only when a value is actually bound, so the empty default survives if
        /// the name is never given.
        /// </summary>
        [Parameter(Position = 0, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies name of the cache to be dumped.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("n", "name", "Specifies the name of the cache.", false, true)]
        public string Name
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }

        /// <summary>
        /// No validation attribute is set, so a missing path reads back as the empty string from
        /// its initializer, the same as an explicit empty path.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies backup path.")]
        [CLIArgument("", "path", "Specifies backup path.", false)]
        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        /// <summary>
        /// Several servers come in as one comma-separated string, for example two names joined by a
        /// comma. The property stores that string unsplit.
        /// </summary>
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
        /// <summary>
        /// The value is stored as given, with no unit conversion or range check. The initializer 5
        /// matches the 5 MB default in the help text, and zero or a negative number passes through
        /// unchanged.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies file size limit of the data file generated during backup. Default: 5 MB.")]
        [CLIArgument("fs", "file-size", "Specifies file size limit of the data file generated during backup. Default: 5 MB.", false)]
        public long FileSize
        {
            get { return filesize; }
            set { filesize = value; }
        }
        /// <summary>
        /// Defaults to 1 through its field, and any long, including 0 or a negative value, is
        /// accepted.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the number of errors that can be tolerated during backup or restore. Default: 1.")]
        [CLIArgument("et", "error-threshold", "Specifies the number of errors that can be tolerated during backup or restore. Default: 1.", false)]
        public long ErrorThreshhold
        {
            get { return threshold; }
            set { threshold = value; }
        }

        /// <summary>
        /// The setters run only for parameters that are bound, so these initializers are the
        /// effective defaults.
        /// </summary>
        private string _cacheId = "";
        private string path = "";
        private long filesize = 5L;
        private long threshold = 1L;
        private string _server = string.Empty;
    }
}
