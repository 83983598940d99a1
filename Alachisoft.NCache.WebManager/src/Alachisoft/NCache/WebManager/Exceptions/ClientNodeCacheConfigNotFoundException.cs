/*
 * The node id and the cache/config pair are padded in separate calls, so the arrow only ever joins
 * cache and config. Node "n1", cache "c" and config "k" give "Client node 'n1' had details of
 * cache 'c' -> 'k' removed from its configuration."
 */
using System;
using System.Linq;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class ClientNodeCacheConfigNotFoundException : WebManagerExceptionBase
    {
        readonly string _cacheId;
        readonly string _configId;
        readonly string _clientNodeIp;
        public override sealed string Message
        {
            get
            {
                var message = "Client node";
                message = PadSpecialWord(message, _clientNodeIp);
                message += " had details of cache";
                message = PadSpecialWord(message, _cacheId, _configId);
                message += " removed from its configuration.";
                return message;
            }
        }
        public ClientNodeCacheConfigNotFoundException(string cacheId = null, string configId = null, string
            clientNodeIp = null, System.Exception innerException = null) : base(innerException)
        {
            this._cacheId = cacheId;
            this._configId = configId;
            this._clientNodeIp = clientNodeIp;
        }
    }
}
