namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespAclCommands
    {
        /// <summary>
        /// Every ACL subcommand is routed here and replies "not supported".
        /// </summary>
        [RespCommand("ACL")] RespReply Acl(RespArgs args) => throw RespNotSupported.For("ACL");
    }
}
