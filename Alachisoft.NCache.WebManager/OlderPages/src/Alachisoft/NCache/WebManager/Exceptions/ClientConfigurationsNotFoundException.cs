/*
 * Exception for a client node whose client configurations were not found. Message is a fixed
 * phrase padded with the stored node IP by the base class's PadSpecialWord and closed with a
 * period; the IP may be null.
 */
namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class ClientConfigurationsNotFoundException : WebManagerExceptionBase
    {
        public sealed override string Message
        {
            get
            {
                const string baseMessage = "Client configurations not found on node";

                string message = PadSpecialWord(baseMessage, _clientNodeIp);
                message += ".";

                return message;
            }
        }

        private readonly string _clientNodeIp;

        public ClientConfigurationsNotFoundException(string clientNodeIp = null, System.Exception innerException = null) : base(innerException)
        {
            _clientNodeIp = clientNodeIp;
        }
    }
}
