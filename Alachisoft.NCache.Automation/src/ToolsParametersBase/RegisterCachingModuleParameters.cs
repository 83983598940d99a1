/*
 * Describes the inputs for registering a caching module: its name, assembly path, class and
 * assembly name, plus the target servers and port. Unlike the other parameter classes here, it
 * tags each property with the Argument attribute from the tools library, which lists four
 * spellings per option. The four module properties are mandatory, so PowerShell prompts for any
 * that are missing. Being mandatory strings, they also refuse an empty value even without
 * ValidateNotNullOrEmpty.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class RegisterCachingModuleParameters : ParameterBase
    {

        /// <summary>
        /// ValueFromPipeline is false, so the module name binds from a pipeline only through a
        /// property of that name on the piped object.
        /// </summary>
        [Parameter(Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the name of the module to deploy module.")]

        [Argument("/name", "/module-name", "-n", "--module-name")]
        public string ModuleName { get => _moduleName; set => _moduleName = value; }
        private string _moduleName = string.Empty;

        [Parameter(Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the complete name of the module assembly.")]

        [Argument("/path", "/assembly-path", "-a", "--assembly-path")]
        public string FullName { get => _fullName; set => _fullName = value; }
        private string _fullName = string.Empty;

        [Parameter(Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the fully qualified class.")]

        [Argument("/c", "/class", "-c", "--class")]
        public string ClassName { get => _className; set => _className = value; }
        private string _className = string.Empty;

        [Parameter(Mandatory = true,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "NOT YET ADDED")]

        [Argument("/an", "/assembly-name", "-an", "--assembly-name")]
        public string AssemblyName { get => _assemblyName; set => _assemblyName = value; }
        private string _assemblyName = string.Empty;

        /// <summary>
        /// One string that may hold several comma-separated server names. It is stored unsplit, and
        /// it stays empty when omitted.
        /// </summary>
        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = true,
                   HelpMessage = "Specifies one or more server name(s) where the NCache service is running. The default is the local machine. Note: , separated server names are to be specified in case of multiple servers.")]

        [Argument("/s", "/servers", "-s", "--servers")]
        public string Servers { get => _server; set => _server = value; }
        private string _server = string.Empty;

        [Parameter(Mandatory = false,
                   ValueFromPipelineByPropertyName = true,
                   ValueFromPipeline = false,
                   HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]

        [Argument("/p",
                     "/port",
                     "-p",
                    "--port")]
        public int Port { get => _port; set => _port = value; }
        /// <summary>
        /// Reads -1 when -Port is not supplied, so any code using Port must deal with -1 itself.
        /// </summary>
        private int _port = -1;
    }
}
