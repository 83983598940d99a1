/*
 * Exception for a client node whose configuration no longer holds a given cache. Message is built
 * in two passes through the base class's PadSpecialWord. First the node IP is added after the
 * leading phrase, then the cache id and config id are added to that partial text, and the closing
 * words are appended last.
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class ClientNodeCacheConfigNotFoundException : WebManagerExceptionBase
    {
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Client node";

                string message = PadSpecialWord(baseMessage, _clientNodeIp);
                message += " had details of cache";

                message = PadSpecialWord(message, _cacheId, _configId);
                message += " removed from its configuration.";

                return message;
            }
        }

        private readonly string _cacheId;
        private readonly string _configId;
        private readonly string _clientNodeIp;

        public ClientNodeCacheConfigNotFoundException(string cacheId = null, string configId = null, string clientNodeIp = null,
                                                      System.Exception innerException = null) : base(innerException)
        {
            _cacheId = cacheId;
            _configId = configId;
            _clientNodeIp = clientNodeIp;
        }
    }
}
