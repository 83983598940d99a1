namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// In particular, ASKING and READONLY/READWRITE must not fake cluster
    /// authority; NCache already owns partition ownership.
    /// </summary>
    internal interface IRespClusterCommands
    {
        /// <summary>
        /// CLUSTER has no default body, so an implementer must supply it, unlike the other commands
        /// here.
        /// </summary>
        [RespCommand("CLUSTER")] RespReply Cluster(RespArgs args);
        /// <summary>
        /// These cluster commands reply "not supported" rather than claiming a cluster role.
        /// </summary>
        [RespCommand("ASKING")] RespReply Asking(RespArgs args) => throw RespNotSupported.For("ASKING");
        [RespCommand("READONLY")] RespReply ReadOnly(RespArgs args) => throw RespNotSupported.For("READONLY");
        [RespCommand("READWRITE")] RespReply ReadWrite(RespArgs args) => throw RespNotSupported.For("READWRITE");
    }
}
