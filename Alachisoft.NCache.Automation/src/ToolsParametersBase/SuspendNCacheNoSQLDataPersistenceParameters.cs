/*
 * Declares the three inputs of Suspend-NCacheNoSQLDataPersistence: a mandatory cache name in the
 * first position, an optional comma-separated server list and an optional port. PowerShell binding
 * and the command-line parser both write through to the same fields.
 */
using System.Management.Automation;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Management.ServiceControl;


using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class SuspendNCacheNoSQLDataPersistenceParameters : ParameterBase
    {
        private string _cacheServer = string.Empty;
        /// <summary>
        /// -1 means not given; PausePersistence then picks the TCP or HTTP default port.
        /// </summary>
        private int _port = -1;
        private string _cacheName = string.Empty;

        [Parameter(Position = 0, Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the name of the cache for which cache will be registered. ")]
        [ValidateNotNullOrEmpty]
        [Argument("", "")]
        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        /// <summary>
        /// Left empty, the cmdlet uses one default server. Otherwise the listed servers are
        /// searched in order for one where the cache is running.
        /// </summary>
        [Argument("/s", "/server", "-s", "--server")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the NCache server names/ips where Cache should be configured, seperated by commas e.g. 203.0.113.10, 203.0.113.9")]
        [ValidateNotNullOrEmpty]
        public string Servers
        {
            get { return _cacheServer; }
            set { _cacheServer = value; }
        }

        [Argument("/p", "/port", "-p", "--port")]
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true, HelpMessage = "Specifies the port if the server channel is not using the default port.")]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
