/*
 * Collects the arguments for registering a custom Lucene analyzer on a cache: its name, the
 * assembly and implementing class, an optional dependent assembly path and no-deploy switch, and
 * the server and port to contact. Each Argument attribute lists the slash and dash spellings of
 * one option for the command line. Setters store values unchanged, so the field initializers are
 * the only defaults: empty strings, -1 for the port and false for the switch.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;


namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddLuceneAnalyzerParameters : ParameterBase
    {
        #region Fields
        private string _AssemblyPath = string.Empty;
        private string _class = string.Empty;
        /// <summary>
        /// Backs Name, which the help text and the /pn switch call the provider name.
        /// </summary>
        private string _name = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until a port is given; this class applies no default of 9803.
        /// </summary>
        private int _port = -1;
        private string _DeployAssemblyPath = string.Empty;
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

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
           HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [Argument("/path", "/assembly-path", "-path", "--assembly-path")]
        public String AssemblyPath
        {
            get { return _AssemblyPath; }
            set
            {
                _AssemblyPath = value;
            }
        }

        /// <summary>
        /// Accepts the first unnamed argument or a piped string, and ValidateNotNullOrEmpty stops
        /// null or empty values before _cacheId is set.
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
        /// Mandatory together with AssemblyPath; the class name is stored as typed and is not
        /// resolved against the assembly here.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = false,
          HelpMessage = "Specifies the fully qualified class.")]
        [Argument("/c", "/class", "-c", "--class")]
        public String Class
        {
            get { return _class; }
            set
            {
                _class = value;
            }
        }

        /// <summary>
        /// Optional and empty by default; it can also take pipeline input, and it is stored whether
        /// or not NoDeploy is set.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
           HelpMessage = " Specifies the dependant assembly folder/path")]
        [Argument("/D", "/dep-asm-path", "-D", "--dep-asm-path")]
        public String DependentAssemblyPath
        {
            get { return _DeployAssemblyPath; }
            set
            {
                _DeployAssemblyPath = value;
            }
        }

        /// <summary>
        /// Present means true in _nodeploy; absent leaves it false.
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
        /// Optional; an omitted server leaves the field empty rather than holding a machine name.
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
