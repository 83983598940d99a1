/*
 * Gathers the inputs for registering a class for compact serialization on a cache. The assembly
 * path, cache name and class are mandatory, while the non-compact attributes, server and port are
 * optional. Each property wraps a private field and carries a PowerShell Parameter attribute plus
 * a CLIArgument attribute. None of the properties accept whole pipeline objects; they bind only
 * from same-named properties of piped input.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class AddCompactTypeParameters : ParameterBase
    {

        private string _AssemblyPath = string.Empty;
        private string _class = string.Empty;
        private string _cacheId = string.Empty;
        private string _server = string.Empty;
        /// <summary>
        /// Stays -1 until Port is bound, and any bound int replaces it unchanged.
        /// </summary>
        private int _port = -1;
        private bool _nodeploy = false;
        string _DeployAssemblyPath = string.Empty;
        string _nonCompactAttributes = string.Empty;

        /// <summary>
        /// Mandatory with no validation attribute; the path string is stored as given, and nothing
        /// here checks that the file exists.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the path of the assembly which will be configured as a startup loader. ")]
        [CLIArgument("ap", "assembly-path", "Specifies the path of the assembly which will be configured as a compact type.", false, false)]
        public string AssemblyPath
        {
            get { return _AssemblyPath; }
            set { _AssemblyPath = value; }
        }
        /// <summary>
        /// Position 0 lets the cache name come first without its parameter name. Unlike most of the
        /// other cache-name properties, it is not validated as non-empty.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the name of the cache.")]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            get { return _cacheId; }
            set { _cacheId = value; }
        }


        /// <summary>
        /// The help text asks for a fully qualified class name, but no check on the name's form is
        /// made here.
        /// </summary>
        [Parameter(Mandatory = true,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the fully qualified class.")]
        [CLIArgument("c", "class", "Specifies the class for compact serialization.", false, false)]
        public string Class
        {
            get { return _class; }
            set { _class = value; }
        }

        /// <summary>
        /// Several attribute names go into one string separated by '$', for example "a$b". The
        /// string is stored whole, without being split.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the non-compact attribute for compact serialization with a delimiter '$'.")]
        [CLIArgument("nca", "non-compact-attributes", "Specifies the non-compact attribute for compact serialization with a delimiter '$'.", false, false)]
        public string NonCompactAttributes
        {
            get { return _nonCompactAttributes; }
            set { _nonCompactAttributes = value; }
        }

        /// <summary>
        /// Optional, so when it is not bound Server returns the empty string the field started
        /// with.
        /// </summary>
        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.", false, false)]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [Parameter(Mandatory = false,
            ValueFromPipelineByPropertyName = true,
            ValueFromPipeline = false,
            HelpMessage = "Specifies the port on which NCache server is listening. Default port is 8250.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 8250.", false, false)]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
