/*
 * Exception for a client node that cannot be reached. Message is a fixed phrase padded with the
 * stored node IP by the base class's PadSpecialWord, followed by a period; the IP may be null.
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class UnavailableClientNodeException : WebManagerExceptionBase
    {
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Cannot access client node";

                string message = PadSpecialWord(baseMessage, _clientNodeIp);
                message += ".";

                return message;
            }
        }

        private readonly string _clientNodeIp;

        public UnavailableClientNodeException(string clientNodeIp = null, System.Exception innerException = null) : base(innerException)
        {
            _clientNodeIp = clientNodeIp;
        }
    }
}
