using System;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Turns an exception that escaped a command handler into a Redis error reply.
    /// </summary>
    internal static class RespErrorMapper
    {
        /// <summary>
        /// The cache this listener serves is not running (not started yet, or stopping). Clients
        /// see LOADING, the error Redis gives while it cannot serve yet, and retry.
        /// </summary>
        internal sealed class CacheUnavailableException : Exception
        {
            public CacheUnavailableException(string message) : base(message) { }
        }

        public static void WriteError(RespWriter writer, Exception exception)
        {
            if (exception is CacheUnavailableException)
            {
                writer.WriteError("LOADING " + exception.Message);
                return;
            }
            writer.WriteError("ERR " + (exception == null ? "unknown failure" : exception.Message));
        }
    }
}
