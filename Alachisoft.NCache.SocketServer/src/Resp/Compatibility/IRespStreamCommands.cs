/*
 * Declares the stream part of the repertoire, with RespStreamId taken from the Streams namespace.
 * Thirteen members have no body, so an implementer must supply them. XAUTOCLAIM alone defaults to
 * a RespNotSupported refusal.
 */
using System.Collections.Generic;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    internal interface IRespStreamCommands
    {
        [RespCommand("XADD")]
        RespStreamId StreamAdd(string key, RespStreamId? id,
            IList<RespField> fields, RespArgs options);

        [RespCommand("XLEN")]
        long StreamLength(string key);

        /// <summary>
        /// XRANGE and XREVRANGE share this method, with reverse the only parameter separating them.
        /// </summary>
        [RespCommand("XRANGE", "XREVRANGE")]
        IList<RespStreamEntryView> StreamRange(string key, RespArgs args,
            bool reverse);

        [RespCommand("XDEL")]
        long StreamDelete(string key, IList<RespStreamId> ids);

        [RespCommand("XTRIM")]
        long StreamTrim(string key, RespArgs args);

        [RespCommand("XREAD")]
        IList<RespStreamSlice> StreamRead(RespArgs args);

        [RespCommand("XGROUP")]
        RespReply StreamGroup(RespArgs args);

        [RespCommand("XREADGROUP")]
        IList<RespStreamSlice> StreamReadGroup(RespArgs args);

        [RespCommand("XACK")]
        long StreamAcknowledge(string key, string group,
            IList<RespStreamId> ids);

        [RespCommand("XINFO")]
        RespReply StreamInfo(RespArgs args);

        [RespCommand("XPENDING")]
        RespReply StreamPending(RespArgs args);

        [RespCommand("XCLAIM")]
        RespReply StreamClaim(RespArgs args);

        [RespCommand("XSETID")]
        void StreamSetId(string key, RespStreamId id, RespArgs args);

        /// <summary>
        /// This is the only stream member with a default body, so it is refused unless an
        /// implementer declares it.
        /// </summary>
        [RespCommand("XAUTOCLAIM")]
        RespReply StreamAutoClaim(RespArgs args)
            => throw RespNotSupported.For("XAUTOCLAIM");
    }
}
