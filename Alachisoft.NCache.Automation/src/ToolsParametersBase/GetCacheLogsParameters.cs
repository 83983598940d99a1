/*
 * Holds the inputs for copying named log files from an NCache server into a local directory, and
 * each property only reads and writes one private field. FileNames and Destination are the two
 * mandatory positional arguments, in that order, and PowerShell rejects empty values for both at
 * binding time. Server and Port are optional and keep an empty string and -1 when not given.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    /// <summary>
    /// Parameters for copying the named log files from a server into a local directory.
    /// </summary>
    public class GetCacheLogsParameters : ParameterBase
    {
        private string _server = string.Empty;
        private string _fileNames = string.Empty;
        private string _destination = string.Empty;
        /// <summary>
        /// A value of -1 marks "no port given", so the 9803 default named in the help text must be
        /// applied by the consumer.
        /// </summary>
        private int _port = -1;

        /// <summary>
        /// Server sets ValueFromPipeline but not ValueFromPipelineByPropertyName, so it binds from
        /// a piped string itself and not from a Server property on a piped object.
        /// </summary>
        [Parameter(ValueFromPipeline = true, HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            get => _server;
            set => _server = value;
        }

        /// <summary>
        /// Port binds only by property name from piped objects, not from a piped value itself.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            get => _port;
            set => _port = value;
        }

        /// <summary>
        /// Names are comma-separated and must include extensions, per the help text.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Comma separated file-names which you want to copy from the server.Please mention complete file-names with extension to run the tool successfully.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("fn", "file-names", "Comma separated file-names which you want to copy from the server.Please mention complete file-names with extension to run the tool successfully.")]
        public string FileNames
        {
            get => _fileNames;
            set => _fileNames = value;
        }

        /// <summary>
        /// This follows FileNames at Position 1, so it binds from the second positional
        /// argument.
        /// </summary>
        [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the destination directory in which you want to copy the log-files.")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("d", "destination", "Specifies the destination directory in which you want to copy the log-files.")]
        public string Destination 
        { 
            get => _destination;
            set => _destination = value;
        }
    }
}
