/*
 * Exception for a cache that the current session cannot find. It keeps the cache id and config id
 * given at construction and builds its text on every read of Message. The leading phrase and both
 * ids go through the base class's PadSpecialWord, then a fixed ending is appended.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class CacheNotFoundException : WebManagerExceptionBase
    {
        /// <summary>
        /// Sealed, so derived types cannot replace this wording.
        /// </summary>
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Requested cache";

                string message = PadSpecialWord(baseMessage, _cacheId, _configId);
                message += " could not be found in this session.";

                return message;
            }
        }

        private readonly string _cacheId;
        private readonly string _configId;
        
        /// <summary>
        /// Generate specialized error message.
        /// </summary>
        /// <param name="cacheId">Id of cache, preferably.</param>
        /// <param name="configId">Config Id of cache.</param>
        /// <param name="innerException">Inner exception.</param>
        public CacheNotFoundException(string cacheId = null, string configId = null, Exception innerException = null) : base(innerException)
        {
            _cacheId = cacheId;
            _configId = configId;
        }
    }
}
