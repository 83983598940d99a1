/*
 * Message names the node when given, e.g. "n1" gives "Client configurations not found on node
 * 'n1'." A null or blank node leaves it ending "on node."
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class ClientConfigurationsNotFoundException : WebManagerExceptionBase
    {
        readonly string _clientNodeIp;
        public override sealed string Message
        {
            get
            {
                var message = "Client configurations not found on node";
                message = PadSpecialWord(message, _clientNodeIp);
                message += ".";
                return message;
            }
        }
        public ClientConfigurationsNotFoundException(string clientNodeIp = null,
            System.Exception innerException = null) : base(innerException)
        {
            this._clientNodeIp = clientNodeIp;
        }
    }
}
