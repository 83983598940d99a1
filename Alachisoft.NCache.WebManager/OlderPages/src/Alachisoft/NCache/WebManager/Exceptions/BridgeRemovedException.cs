/*
 * Exception for a bridge reported as removed from all its nodes. It stores the bridge id and
 * config id passed in and rebuilds Message on each read. The leading phrase and both ids go
 * through the base class's PadSpecialWord, then the fixed ending is appended.
 */
using System;
using System.Linq;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class BridgeRemovedException : WebManagerExceptionBase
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
                message += " has been removed from all its nodes.";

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
        public BridgeRemovedException(string bridgeId = null, string configId = null, Exception innerException = null) : base(innerException)
        {
            _bridgeId = bridgeId;
            _configId = configId;
        }
    }
}
