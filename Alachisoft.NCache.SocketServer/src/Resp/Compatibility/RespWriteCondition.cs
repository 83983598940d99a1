namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>The NX / XX option of SET (FNX / FXX of HSETEX).</summary>
    internal enum RespWriteCondition
    {
        None,
        Nx,
        Xx
    }
}
