namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>The NX / XX / GT / LT option of EXPIRE and HEXPIRE.</summary>
    internal enum RespExpiryCondition
    {
        None,
        Nx,
        Xx,
        Gt,
        Lt
    }
}
