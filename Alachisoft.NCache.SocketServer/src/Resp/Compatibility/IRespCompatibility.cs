namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// The whole Redis command repertoire, group by group, as <see cref="RespCompatibilityBase"/>
    /// implements it.
    /// </summary>
    internal interface IRespCompatibility : IRespAclCommands, IRespBitmapCommands, IRespClusterCommands,
        IRespGeoCommands, IRespHashCommands, IRespHyperLogLogCommands, IRespKeyCommands,
        IRespScriptingCommands, IRespServerCommands, IRespSortedSetCommands, IRespStreamCommands,
        IRespTransactionCommands
    {
    }
}
