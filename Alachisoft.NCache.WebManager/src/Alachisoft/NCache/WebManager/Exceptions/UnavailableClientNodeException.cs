/*
 * Message names the client node, e.g. "n1" gives "Cannot access client node 'n1'." The value is
 * trimmed first and left out entirely when null or blank.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class UnavailableClientNodeException : WebManagerExceptionBase
    {
        readonly string _clientNodeIp;
        public override sealed string Message
        {
            get
            {
                var message = "Cannot access client node";
                message = PadSpecialWord(message, _clientNodeIp);
                message += ".";
                return message;
            }
        }
        public UnavailableClientNodeException(string clientNodeIp = null,
            System.Exception innerException = null) : base(innerException)
        {
            this._clientNodeIp = clientNodeIp;
        }
    }
}
