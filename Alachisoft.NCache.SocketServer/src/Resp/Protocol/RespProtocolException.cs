using System;

namespace Alachisoft.NCache.SocketServer.Resp.Protocol
{
    /// <summary>Raised when the arriving byte stream violates the request framing.</summary>
    internal sealed class RespProtocolException : Exception
    {
        /// <summary>
        /// The reason is the text the connection reports for the framing violation.
        /// </summary>
        public RespProtocolException(string reason) : base(reason)
        {
        }
    }
}
