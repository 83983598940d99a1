/*
 * Declares the inputs of the Resume-NCacheDataPersistence cmdlet; each can be bound by PowerShell
 * or, through CLIArgument, from a command line, and the cmdlet class derives from this one to read
 * them.
 */
using Alachisoft.NCache.Automation.Util;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class ResumeNCacheDataPersistenceParameters : ParameterBase
    {

        /// <summary>
        /// Mandatory and at position 0, so it can be passed without its name.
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
        /// ValidateNotNullOrEmpty rejects an explicit empty value, so Servers stays empty only when
        /// omitted, which makes the cmdlet use its default server.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [ValidateNotNullOrEmpty]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Servers { get { return _cacheServer; } set { _cacheServer = value; } }

        /// <summary>
        /// Starts at -1, which the cmdlet reads as not given and replaces with the TCP or HTTP port
        /// from CacheConfigManager.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port on which NCache server is listening. Default port is 9803.")]
        [CLIArgument("p", "port", "Specifies the port on which NCache server is listening. Default port is 9803.")]
        public int Port { get { return _port; } set { _port = value; } }

        private string _cacheServer = string.Empty;
        private int _port = -1;

        private string _cacheName = string.Empty;
    }
}
