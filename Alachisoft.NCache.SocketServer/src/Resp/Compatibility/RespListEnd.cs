namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>The end of a list a push, pop or move works on (LEFT / RIGHT).</summary>
    internal enum RespListEnd
    {
        Left,
        Right
    }
}
