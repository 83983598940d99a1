/*
 * Holds the options of an export of persisted cache data: the cache name, target servers and port,
 * output path, credentials for that path and the store, a user type, and two switches. Only the
 * cache name is mandatory. Each option uses the Argument attribute with slash, single-dash and
 * double-dash spellings, and PowerShell binding fills the same properties. The credentials sit in
 * an auto-property and are stored as bound. Port starts at -1 and the strings start empty, so
 * omitted options read back as those values.
 */
using Alachisoft.NCache.Tools.Common;
using System;
using System.Management.Automation;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ExportNCachePersistenceDataParameters : ParameterBase
    {

       
        private string _path = string.Empty;       
        private string _type = string.Empty;
        /// <summary>
        /// Holds one string of comma-separated servers, kept as typed, including any spaces after
        /// the commas.
        /// </summary>
        private string _cacheServer = string.Empty;
        /// <summary>
        /// Starts at -1 rather than the 9803 quoted in the help text, so an omitted port reads back
        /// as -1.
        /// </summary>
        private int _port = -1;
        private string _cacheName = string.Empty;
       

        /// <summary>
        /// Backing fields for the two switches, and both start false.
        /// </summary>
        private bool _showAllTypes;
        private bool _includeMetadata;
        private PSCredential _credential;

        /// <summary>
        /// Specifies name of the cache to be exported.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies name of the cache to be exported.")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public string CacheName
        {
            // Mandatory, so PowerShell prompts for the name when it is missing. Position 0 and
            // ValueFromPipeline let it be given first or piped in.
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
        /// Specifies NCache server where Cache should be configured.
        /// </summary>
        [Argument("/s", "/server", "-s", "--server")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [ValidateNotNullOrEmpty]
        public string Server
        {
            // Non-empty validation applies only when a value is bound, so an omitted server stays
            // the empty string.
            get
            {
                return _cacheServer;
            }
            set
            {
                _cacheServer = value;
            }
        }

        /// <summary>
        /// Specifies NCache server port where Cache should be configured.
        /// </summary>
        [Argument("/p", "/port", "-p", "--port")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }

        /// <summary>
        /// Specifies the destination path of the output file where data will be stored
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Name for the output file")]
        [ValidateNotNullOrEmpty]
        [Argument("/fp", "/filepath", "-fp", "--filepath")]
        public string UNCPath
        {
            // Bound through the /fp and --filepath spellings and stored as given, with no path
            // checks.
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }

        /// <summary>    
        /// Provides credentials to write to the specified UNC share and also provide access to Database using those credentials.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies a user account that has read and write permissions to both persistence store as well as on the -UNCPath.")]
        [ValidateNotNullOrEmpty]
        [Credential]
        public PSCredential UNCPathCredentials { get; set; }


        /// <summary>
        /// Specifies the way DataExport should be used 
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies whether to show all user data types in cache.")]
        [Argument("/sat", "/showalltypes", "-sat", "--showalltypes", false)]
        public SwitchParameter ShowAllTypes
        {
            // Goes through the implicit SwitchParameter and bool conversion, so the value is false
            // when the switch is absent.
            get { return _showAllTypes; }
            set { _showAllTypes = value; }
        }

        /// <summary>
        /// Per the help text, only exports that include metadata can be imported back, and this
        /// class just records the flag.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies whether the metadata should be stored. Data can be imported back to NCache if the metadata is included")]
        [ValidateNotNullOrEmpty]
        [Argument("/im", "/includemetadata", "-im", "--includemetadata")]
        public SwitchParameter IncludeMetadata
        {
            get { return _includeMetadata; }
            set { _includeMetadata = value; }
        }

        /// <summary>
        /// Holds a single type name string, which stays empty when the option is omitted.
        /// </summary>
        [Argument("/t", "/type", "-t", "--type")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Stores a specific user type to export")]
        [ValidateNotNullOrEmpty]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
