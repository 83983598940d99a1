/*
 * Holds the values bound when reference data types are registered for a client cache: the assembly
 * path, the cache name, the data type list, and the server and port to contact. PowerShell fills
 * the properties through their Parameter attributes, and the CLIArgument attributes give the
 * command-line spellings of the same options. Each property passes straight through to its backing
 * field with no parsing or checks, so the field initializers are the only defaults.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Tools.Common;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddClientCacheRefDataTypeParameters : ParameterBase
    {
       
        #region Field Variable

        string _assemblyPath = string.Empty;
        string _dataTypes = string.Empty;
        string _storeId = string.Empty;
        string _server = string.Empty;
        /// <summary>
        /// Starts at -1 so that an omitted port can be told apart from a real one; nothing in this
        /// class puts in the 9803 named in the help text.
        /// </summary>
        int _port = -1;
        #endregion

        #region Properties
        /// <summary>
        /// With this alias, -JsonFilePath on the command line, or a JsonFilePath property on a
        /// piped object, also binds to AssemblyPath.
        /// </summary>
        [Alias("JsonFilePath")]
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
           HelpMessage = "Specifies the path of the assembly which will be configured as reference data types.")]
        [CLIArgument("ap", "assembly-path", "Specifies the path of the assembly which will be configured as reference data types.", false, false)]
        public String AssemblyPath
        {
            get { return _assemblyPath; }
            set
            {
                _assemblyPath = value;
            }
        }

        /// <summary>
        /// Position 0 lets the cache name be given first without -CacheName; the value is stored in
        /// _storeId.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
                   HelpMessage = "Specifies the name of the cache.")]
        [Argument("", "")]
        public String CacheName
        {
            get { return _storeId; }
            set
            {
                _storeId = value;
            }
        }

        /// <summary>
        /// Kept as one raw string: an input such as Data.Customer$Data.Product is stored unsplit,
        /// since no code here splits on '$'.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the names of the reference data types configured for client cache (full-data). Multiple data types should be '$' separated e.g. Data.Customer'$'Data.Product ...")]
        [CLIArgument("d", "datatype", "Specifies the names of the reference data types configured for client cache (full-data). Multiple data types should be '$' separated e.g. Data.Customer'$'Data.Product ...", false, false)]
        public String DataTypes
        {
            get { return _dataTypes; }
            set
            {
                _dataTypes = value;
            }
        }

        /// <summary>
        /// Optional; when omitted it stays empty, and this class does not look up the local
        /// machine.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public String Server
        {
            get { return _server; }
            set
            {
                _server = value;
            }
        }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.", false, false)]
        public int Port
        {
            get { return _port; }
            set
            {
                _port = value;
            }
        }

        #endregion

    }
}
