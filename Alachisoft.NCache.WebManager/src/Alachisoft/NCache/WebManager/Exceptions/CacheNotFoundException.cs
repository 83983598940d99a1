/*
 * Chooses between two message forms based on which ids are present. Ids are formatted by
 * PadSpecialWord from WebManagerExceptionBase, which trims them and skips blank ones.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    /// <summary>
    /// Exception thrown when no such cache has been found.
    /// </summary>
    public class CacheNotFoundException : WebManagerExceptionBase
    {
        readonly string _cacheId;
        readonly string _configId;
        public override sealed string Message
        {
            get
            {
                var message = "";
                // A cache name without a config id gives the not-created wording, e.g. cache "c"
                // gives "Could not find the cache named 'c'. Please ensure…". Any other mix uses
                // the session wording, so with neither id the text is "Requested cache could not
                // be found in this session."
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
        public CacheNotFoundException(string cacheId = null, string configId = null, System.Exception innerException = null) : base(
            innerException)
        {
            this._cacheId = cacheId;
            this._configId = configId;
        }
    }
}
