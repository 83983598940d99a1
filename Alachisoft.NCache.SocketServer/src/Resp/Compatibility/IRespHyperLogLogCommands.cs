using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespHyperLogLogCommands
    {
        /// <summary>
        /// None of the HyperLogLog commands are supported, and each throws before doing any work.
        /// </summary>
        [RespCommand("PFADD")] bool HyperLogLogAdd(string key, IList<byte[]> elements) => throw RespNotSupported.For("PFADD");
        [RespCommand("PFCOUNT")] long HyperLogLogCount(IList<string> keys) => throw RespNotSupported.For("PFCOUNT");
        [RespCommand("PFMERGE")] void HyperLogLogMerge(string destination, IList<string> sources) => throw RespNotSupported.For("PFMERGE");
        [RespCommand("PFDEBUG")] RespReply HyperLogLogDebug(RespArgs args) => throw RespNotSupported.For("PFDEBUG");
        [RespCommand("PFSELFTEST")] RespReply HyperLogLogSelfTest() => throw RespNotSupported.For("PFSELFTEST");
    }
}
