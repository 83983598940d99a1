/*
 * Lists the inputs for removing reference data types from a cache's client cache configuration:
 * the cache name, the data type names, and the server and port. CacheName is tagged with the tools
 * library's Argument attribute, given two empty strings. The other options use CLIArgument.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RemoveClientCacheRefDataTypeParameters : ParameterBase
    {
        /// <summary>
        /// Mandatory at position 0 and takes pipeline input by value. ValidateNotNullOrEmpty
        /// refuses empty names.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public string CacheName { get => _storeId; set => _storeId = value; }
        private string _storeId = string.Empty;

        /// <summary>
        /// All type names arrive as one string separated by '$', for example
        /// Data.Customer$Data.Product. The string is stored unsplit, and an omitted value leaves it
        /// empty.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the names of the reference data types configured for client cache (full-data). Multiple data types should be '$' separated e.g. Data.Customer'$'Data.Product ...")]
        [CLIArgument("d",
                     "datatype",
                     "Specifies the names of the reference data types configured for client cache (full-data). Multiple data types should be '$' separated e.g. Data.Customer'$'Data.Product ...",
                     null,
                     false)]
        public string DataTypes { get => _dataTypes; set => _dataTypes = value; }
        private string _dataTypes = string.Empty;


        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s",
                     "server",
                     "Specifies a server name where the NCache service is running. The default is the local machine.",
                     null,
                     false)]
        public string Server { get => _server; set => _server = value; }
        /// <summary>
        /// Empty string when omitted, with no non-empty check even when supplied.
        /// </summary>
        private string _server = string.Empty;

        [Parameter(ValueFromPipelineByPropertyName = true,
                   HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p",
                     "port",
                     "Specifies the port on which NCache server is listening. Default port is 9803.",
                     null,
                     false)]
        public int Port { get => _port; set => _port = value; }
        /// <summary>
        /// Reads -1 when -Port is omitted, so code using Port must handle -1 itself.
        /// </summary>
        private int _port = -1;

    }
}
