/*
 * Produces its message from the cache and config ids in the same two forms as
 * CacheNotFoundException, formatting the ids through PadSpecialWord.
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class CacheRemovedCompletelyException : WebManagerExceptionBase
    {
        readonly string _cacheId;
        readonly string _configId;
        public override sealed string Message
        {
            get
            {
                var message = "";
                // With a cache name and no config id, cache "c" gives "Could not find the cache
                // named 'c'. Please ensure…". Otherwise cache "c" and config "k" give "Requested
                // cache 'c' -> 'k' could not be found in this session."
                if (string.IsNullOrEmpty(_configId) && !string.IsNullOrEmpty(_cacheId))
                {
                    message = "Could not find the cache named";
                    message = PadSpecialWord(message, _cacheId, _configId);
                    message += ". Please ensure that you have created a cache with this name before you can manage or monitor it.";
                }
                else
                {
                    message = "Requested cache";
                    message = PadSpecialWord(message, _cacheId, _configId);
                    message += " could not be found in this session.";
                }
                return message;
            }
        }
        public CacheRemovedCompletelyException(string cacheId = null, string configId = null, System.Exception innerException = null) : base(
            innerException)
        {
            this._cacheId = cacheId;
            this._configId = configId;
        }
    }
}
