/*
 * Message appends the non-blank cache and config ids after "Requested cache". For example, "c" and
 * "k" give "Requested cache 'c' -> 'k' has been removed from all its nodes."
 */
using System;
using System.Linq;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class CacheRemovedException : WebManagerExceptionBase
    {
        readonly string _cacheId;
        readonly string _configId;
        public override sealed string Message
        {
            get
            {
                var message = "Requested cache";
                message = PadSpecialWord(message, _cacheId, _configId);
                message += " has been removed from all its nodes.";
                return message;
            }
        }
        public CacheRemovedException(string cacheId = null, string configId = null, System.Exception innerException = null) : base(
            innerException)
        {
            this._cacheId = cacheId;
            this._configId = configId;
        }
    }
}
