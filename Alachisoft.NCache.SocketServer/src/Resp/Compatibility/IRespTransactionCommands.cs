/*
 * Declares MULTI, EXEC, DISCARD, WATCH and UNWATCH, each with a default body that throws
 * RespNotSupported.For. An implementer that declares none of them therefore leaves every
 * transaction command refused.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    internal interface IRespTransactionCommands
    {
        [RespCommand("MULTI")]
        void Multi() => throw RespNotSupported.For("MULTI");

        [RespCommand("EXEC")]
        RespReply Exec()
            => throw RespNotSupported.For("EXEC");

        [RespCommand("DISCARD")]
        void Discard() => throw RespNotSupported.For("DISCARD");

        [RespCommand("WATCH")]
        void Watch(IList<string> keys)
            => throw RespNotSupported.For("WATCH");

        [RespCommand("UNWATCH")]
        void Unwatch() => throw RespNotSupported.For("UNWATCH");
    }
}
