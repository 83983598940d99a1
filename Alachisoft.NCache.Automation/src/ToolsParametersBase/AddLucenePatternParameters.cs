/*
 * Holds the arguments for registering a Lucene pattern file on a cache: a name, the file path, the
 * cache name, a no-deploy switch, and the server and port to reach. Values are stored as given.
 * Apart from the mandatory flags on Name, FilePath and CacheName, the only bind-time check is
 * ValidateNotNullOrEmpty on CacheName.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddLucenePatternParameters : ParameterBase
    {
        #region Fields
        /// <summary>
        /// Backs FilePath; the path is kept as a string and is not checked for existence here.
        /// </summary>
        private string _filePath = string.Empty;
        private string _name = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until set, which marks an omitted port.
        /// </summary>
        private int _port = -1;
        private bool _nodeploy;
        #endregion

        #region Properties
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the provider name.")]
        [Argument("/pn", "/provider-name", "-pn", "--provider-name")]
        public String Name
        {
            get { return _name; }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Besides -FilePath in PowerShell, the Argument attribute maps /path, /file-path, -path
        /// and --file-path to this property.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
           HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [Argument("/path", "/file-path", "-path", "--file-path")]
        public String FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
            }
        }

        /// <summary>
        /// Position 0 and pipeline input both feed the cache name, and null or empty values fail
        /// validation before the setter runs.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
                   HelpMessage = "Specifies the name of the cache.")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public String CacheName
        {
            get { return _cacheId; }
            set
            {
                _cacheId = value;
            }
        }

        /// <summary>
        /// Switch: giving it stores true, and leaving it out keeps false.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
            HelpMessage = "Specifies default settings.")]
        [Argument("/nd", "/no-deploy", "-nd", "--no-deploy", false)]
        public SwitchParameter NoDeploy
        {
            get { return _nodeploy; }
            set
            {
                _nodeploy = value;
            }
        }

        /// <summary>
        /// Optional; empty when omitted.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [Argument("/s", "/server", "-s", "--server")]
        public String Server
        {
            get { return _server; }
            set
            {
                _server = value;
            }
        }

        /// <summary>
        /// Optional; because this is an int parameter, text that is not a number fails conversion
        /// when PowerShell binds it.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [Argument("/p", "/port", "-p", "--port")]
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
