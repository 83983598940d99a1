/*
 * Carries the inputs for refreshing a preconfigured loader dataset on a cache: the dataset and
 * cache names, a refresh preference, and the server and port to contact. Dataset and CacheName are
 * mandatory; the rest keep their field defaults when omitted.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Runtime.CacheLoader;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    public class InvokeLoaderDatasetParametersBase : ParameterBase
    {
        private string _cacheId = string.Empty;
        /// <summary>
        /// Starts as null, while the other string fields start empty.
        /// </summary>
        private string _dataset;
        private string _server = string.Empty;
        private int _port = -1;
        /// <summary>
        /// Not initialised, so an omitted preference holds the enum's zero value, whichever member
        /// that is.
        /// </summary>
        private RefreshPreference _preference;

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [CLIArgument("d", "dataset", "Specifies the preconfigured dataset registered on cache.")]
        public string Dataset
        {
            get { return _dataset; }
            set { _dataset = value; }
        }

        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true)]
        [CLIArgument("cn", "cache-name", "Specifies the name of the cache.", false, true)]
        public string CacheName
        {
            set { _cacheId = value; }
            get { return _cacheId; }
        }

        /// <summary>
        /// The CLIArgument help embeds newline and tab characters so the two allowed values print
        /// as an indented list.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        [CLIArgument("rp", "refresh-preference", "Specifies whether to refresh the dataset immediately or anytime within next 24 hours. Possible values are:\n\ti.  RefreshNow\n\tii. RefreshOnNextTimeOfDay")]
        public RefreshPreference RefreshPreference
        {
            get { return _preference; }
            set { _preference = value; }
        }

        [Parameter(ValueFromPipelineByPropertyName = true,
             HelpMessage = "Specifies a server name where the NCache service is running. The default is the local machine.")]
        [CLIArgument("s", "server", "Specifies a server name where the NCache service is running. The default is the local machine.")]
        public string Server
        {
            set { _server = value; }
            get { return _server; }
        }
        /// <summary>
        /// -1 marks an omitted port; this command's help names 9817 as the default, not the 9803
        /// used by the other server commands.
        /// </summary>
        [Parameter(ValueFromPipelineByPropertyName = true)]
        [CLIArgument("p", "port", "Specifies the port on which NCache service is listening. Default port is 9817.")]
        public int Port
        {
            set { _port = value; }
            get { return _port; }
        }
    }
}
