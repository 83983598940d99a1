using System.Collections.Generic;
using System.Globalization;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>A sorted-set member and its score, the pair Redis writes out in
    /// that order and that every range in the repertoire returns.</summary>
    internal struct RespScoredMember
    {
        /// <summary>
        /// Score may be positive or negative infinity, which FormatDouble writes as inf or -inf.
        /// </summary>
        public RespScoredMember(byte[] member, double score)
        {
            Member = member;
            Score = score;
        }

        /// <summary>The member bytes, which Redis treats as opaque.</summary>
        public byte[] Member { get; }

        /// <summary>The member's score, positive or negative infinity included.</summary>
        public double Score { get; }
    }

#if RESP_COMPAT_STREAMID // the fuller copy of RespStreamId, in Streams/RespStreams.cs, is the one built
    /// <summary>A stream entry identifier, kept as its two numbers.</summary>
    internal struct RespStreamId
    {
        /// <summary>
        /// Neither part is checked for sign here; the parts are only held and printed.
        /// </summary>
        public RespStreamId(long milliseconds, long sequence)
        {
            Milliseconds = milliseconds;
            Sequence = sequence;
        }

        /// <summary>The millisecond part of the stamp, which Redis takes from
        /// the server's clock when an add does not name one.</summary>
        public long Milliseconds { get; }

        /// <summary>The sequence within that millisecond, which Redis advances
        /// past the tail when the stamp repeats.</summary>
        public long Sequence { get; }

        /// <summary>
        /// Printed as milliseconds, then a hyphen, then sequence, for example "1700-3", in the
        /// invariant culture so no separators or local digits creep in.
        /// </summary>
        public override string ToString()
        {
            return Milliseconds.ToString(CultureInfo.InvariantCulture) + "-"
                + Sequence.ToString(CultureInfo.InvariantCulture);
        }
    }
#endif

    /// <summary>One stream entry as a read returns it.</summary>
    internal sealed class RespStreamEntryView
    {
        public RespStreamEntryView(RespStreamId id,
            IList<RespField> fields)
        {
            Id = id;
            Fields = fields;
        }

        public RespStreamId Id { get; }

        public IList<RespField> Fields { get; }
    }

    /// <summary>One stream's entries within an XREAD answer, which names the
    /// stream so a read across several can be told apart.</summary>
    internal sealed class RespStreamSlice
    {
        public RespStreamSlice(string key,
            IList<RespStreamEntryView> entries)
        {
            Key = key;
            Entries = entries;
        }

        public string Key { get; }

        public IList<RespStreamEntryView> Entries { get; }
    }
}
