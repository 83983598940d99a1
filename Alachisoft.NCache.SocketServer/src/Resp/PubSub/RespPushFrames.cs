using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.PubSub
{
    /// <summary>
    /// Builders for the pub/sub frames that ride the same connection as ordinary replies:
    /// <c>pmessage</c> / <c>message</c> / <c>smessage</c> deliveries and the
    /// (p)(un)subscribe / (s)(un)subscribe acknowledgements.
    /// </summary>
    internal static class RespPushFrames
    {
        /// <summary>Builds a <c>message</c> delivery: <c>["message", channel, payload]</c>.</summary>
        public static byte[] Message(string channel, byte[] payload)
        {
            // Each call builds a self-contained frame in a fresh writer, so the returned array can
            // be queued on the connection independently of any reply being written.
            RespWriter writer = new RespWriter();
            // The header count must equal the number of elements written below: kind, channel and
            // payload make 3.
            writer.WriteArrayHeader(3);
            writer.WriteBulkString("message");
            writer.WriteBulkString(channel);
            writer.WriteBulkString(payload);
            return writer.ToArray();
        }

        /// <summary>Builds a sharded delivery: <c>["smessage", channel, payload]</c>.</summary>
        public static byte[] ShardMessage(string channel, byte[] payload)
        {
            // Same layout as Message; only the kind keyword differs, so clients can tell sharded
            // deliveries apart.
            RespWriter writer = new RespWriter();
            writer.WriteArrayHeader(3);
            writer.WriteBulkString("smessage");
            writer.WriteBulkString(channel);
            writer.WriteBulkString(payload);
            return writer.ToArray();
        }

        /// <summary>
        /// Builds a pattern delivery: <c>["pmessage", pattern, channel, payload]</c>, where
        /// <paramref name="pattern"/> is the pattern that matched the channel.
        /// </summary>
        public static byte[] PatternMessage(string pattern, string channel, byte[] payload)
        {
            // Four elements because the matching pattern comes before the concrete channel.
            RespWriter writer = new RespWriter();
            // Changing the element list below means changing this count too, or the client
            // misreads the following frames.
            writer.WriteArrayHeader(4);
            writer.WriteBulkString("pmessage");
            writer.WriteBulkString(pattern);
            writer.WriteBulkString(channel);
            writer.WriteBulkString(payload);
            return writer.ToArray();
        }

        /// <summary>
        /// Writes a (un)subscribe / (s)(un)subscribe acknowledgement: the kind keyword plus
        /// the channel or pattern as text, followed by the connection's total subscription
        /// count. A null <paramref name="channel"/> is the terminal ack of a bare
        /// UNSUBSCRIBE / PUNSUBSCRIBE with nothing left to leave.
        /// </summary>
        public static void WriteAck(RespWriter writer, string kind, string channel, int total)
        {
            // Appends into the caller's writer rather than returning bytes, so several acks can
            // share one reply buffer.
            writer.WriteArrayHeader(3);
            writer.WriteBulkString(kind);
            // A null channel goes out as the null bulk string ($-1), not as an empty string.
            if (channel == null)
                writer.WriteNull();
            else
                writer.WriteBulkString(channel);
            // The total is the connection's subscription count after this change; a client sees 0
            // when it has left everything.
            writer.WriteInteger(total);
        }
    }
}
