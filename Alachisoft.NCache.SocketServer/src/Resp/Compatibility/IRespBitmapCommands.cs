using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// </summary>
    internal interface IRespBitmapCommands
    {
        /// <summary>
        /// Every bitmap command throws a not-supported error and does no work. BITFIELD_RO shares
        /// the BITFIELD route, with readOnly set.
        /// </summary>
        [RespCommand("SETBIT")] long SetBit(string key, long offset, bool value) => throw RespNotSupported.For("SETBIT");
        [RespCommand("GETBIT")] bool GetBit(string key, long offset) => throw RespNotSupported.For("GETBIT");
        [RespCommand("BITCOUNT")] long BitCount(string key, RespArgs range) => throw RespNotSupported.For("BITCOUNT");
        [RespCommand("BITPOS")] long BitPosition(string key, bool value, RespArgs range) => throw RespNotSupported.For("BITPOS");
        [RespCommand("BITOP")] long BitOperation(string operation, string destination, IList<string> sources) => throw RespNotSupported.For("BITOP");
        [RespCommand("BITFIELD", "BITFIELD_RO")] RespReply BitField(string key, RespArgs operations, bool readOnly) => throw RespNotSupported.For("BITFIELD");
    }
}
