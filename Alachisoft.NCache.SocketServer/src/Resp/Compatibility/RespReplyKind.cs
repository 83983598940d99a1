namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>The shape of a <see cref="RespReply"/>, one per RESP2/RESP3 reply type.</summary>
    internal enum RespReplyKind
    {
        Nil,
        Status,
        Error,
        Integer,
        Boolean,
        Double,
        BigNumber,
        Bulk,
        Verbatim,
        Array,
        Set,
        Push,
        Map
    }
}
