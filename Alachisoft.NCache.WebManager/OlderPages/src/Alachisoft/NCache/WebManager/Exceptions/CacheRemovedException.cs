/*
 * Exception for a cache reported as removed from all its nodes. It stores the cache id and config
 * id passed in and rebuilds Message on each read. The leading phrase and both ids go through the
 * base class's PadSpecialWord, then the fixed ending is appended.
 */
using System;
using System.Linq;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class CacheRemovedException : WebManagerExceptionBase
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
                message += " has been removed from all its nodes.";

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
        public CacheRemovedException(string cacheId = null, string configId = null, Exception innerException = null) : base(innerException)
        {
            _cacheId = cacheId;
            _configId = configId;
        }
    }
}
