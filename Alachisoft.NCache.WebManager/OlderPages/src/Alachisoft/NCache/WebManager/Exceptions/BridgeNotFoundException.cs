/*
 * Exception for a bridge that the current session cannot find. It keeps the bridge id and config
 * id given at construction and builds its text on every read of Message. The leading phrase and
 * both ids go through the base class's PadSpecialWord, then a fixed ending is appended.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class BridgeNotFoundException : WebManagerExceptionBase
    {
        /// <summary>
        /// Sealed, so derived types cannot replace this wording.
        /// </summary>
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Requested bridge";

                string message = PadSpecialWord(baseMessage, _bridgeId, _configId);
                message += " could not be found in this session.";

                return message;
            }
        }

        private readonly string _bridgeId;
        private readonly string _configId;

        /// <summary>
        /// Generate specialized error message.
        /// </summary>
        /// <param name="bridgeId">Id of bridge, preferably.</param>
        /// <param name="configId">Config Id of bridge.</param>
        /// <param name="innerException">Inner exception.</param>
        public BridgeNotFoundException(string bridgeId = null, string configId = null, Exception innerException = null) : base(innerException)
        {
            _bridgeId = bridgeId;
            _configId = configId;
        }
    }
}
