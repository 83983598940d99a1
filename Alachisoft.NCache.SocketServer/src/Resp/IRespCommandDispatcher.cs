using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Runs one parsed request, writing its reply into the connection's writer.
    /// </summary>
    internal interface IRespCommandDispatcher
    {
        RespCommandOutcome Dispatch(RespRequest request, RespWriter writer, RespConnectionState state);
    }
}
