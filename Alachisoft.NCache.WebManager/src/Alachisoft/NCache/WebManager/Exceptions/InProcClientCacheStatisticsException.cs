/*
 * Explains why statistics for an in-process client cache cannot be collected and where to view
 * them instead. Cache name and node are joined by PadSpecialWord, e.g. cache "cc" on node "n1"
 * gives "…client cache 'cc' -> 'n1'. It runs inside…". If only one is given, it appears alone
 * without the arrow.
 */
using System;
using System.Linq;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class InProcClientCacheStatisticsException : WebManagerExceptionBase
    {
        readonly string _clientCacheName;
        readonly string _clientNodeIp;
        public override sealed string Message
        {
            get
            {
                var message = "Statistics cannot be collected for the in-process client cache";
                message = PadSpecialWord(message, _clientCacheName, _clientNodeIp);
                message = $"{message}. It runs inside the application process, so the NCache service has no cache " +
                          $"host to read its counters from. View them in Performance Monitor on that machine, under " +
                          $"the \"NCache\" category, in the instance named after the client cache and the " +
                          $"application's process id.";
                return message;
            }
        }

        public InProcClientCacheStatisticsException(string clientCacheName = null, string clientNodeIp = null,
            System.Exception innerException = null) : base(innerException)
        {
            this._clientCacheName = clientCacheName;
            this._clientNodeIp = clientNodeIp;
        }
    }
}
