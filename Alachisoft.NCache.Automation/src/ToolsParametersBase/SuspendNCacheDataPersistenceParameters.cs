/*
 * Declares the inputs of the Suspend-NCacheDataPersistence cmdlet, bound by PowerShell or, through
 * CLIArgument, from a command line; the cmdlet class inherits from this one to read them.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class SuspendNCacheDataPersistenceParameters : ParameterBase
    {
        /// <summary>
        /// Required and first in position, so the value may be given without the parameter name.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
           HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", isMandatory: true, isLocalizing: true)]
        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        /// <summary>
        /// ValidateNotNullOrEmpty refuses an explicit empty value, so Servers is empty only when
        /// left out, and the cmdlet then falls back to its default server.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true,
           HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "servers", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [ValidateNotNullOrEmpty]
        public string Servers { get { return _cacheServer; } set { _cacheServer = value; } }

        /// <summary>
        /// Defaults to -1, taken by the cmdlet as unset and swapped for the TCP or HTTP port of
        /// CacheConfigManager.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port { get { return _port; } set { _port = value; } }

        private string _cacheServer = string.Empty;
        private int _port = -1;

        private string _cacheName = string.Empty;
    }
}
