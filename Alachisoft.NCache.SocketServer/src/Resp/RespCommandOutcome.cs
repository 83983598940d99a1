namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// What the connection does after a command has written its reply.
    /// </summary>
    internal enum RespCommandOutcome
    {
        /// <summary>Keep reading requests from the connection.</summary>
        Continue,

        /// <summary>Flush the replies written so far, then close the connection (QUIT).</summary>
        CloseConnection
    }
}
