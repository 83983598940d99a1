namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>What TYPE answers for a key.</summary>
    internal enum RespKeyType
    {
        None,
        String,
        List,
        Set,
        ZSet,
        Hash,
        Stream
    }
}
