/*
 * Message names the node, e.g. "n1" gives "Unable to fetch name of node 'n1'." The "" initializer
 * is overwritten by the constructor, so a null argument simply leaves the node out.
 */
using System;

namespace Alachisoft.NCache.WebManager.Exceptions
{
    public class FailedFetchingNodeNameException : WebManagerExceptionBase
    {
        readonly string nodeIp = "";
        public override sealed string Message
        {
            get
            {
                var message = "Unable to fetch name of node";
                message = PadSpecialWord(message, nodeIp);
                message += ".";
                return message;
            }
        }
        public FailedFetchingNodeNameException(string ip, System.Exception innerException=null) : base(innerException)
        {
            nodeIp = ip;
        }
    }
}
