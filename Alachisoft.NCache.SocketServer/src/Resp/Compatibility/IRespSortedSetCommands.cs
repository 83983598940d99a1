/*
 * Declares the sorted-set part of the repertoire, tagging each method with the Redis names routed
 * to it. Every member has a default body that throws RespNotSupported.For, so an implementing
 * class must supply none and any it leaves out is refused with the recorded reason. Several names
 * often share one handler. In that case only the first name is passed to For, so the error text
 * shows that name whichever alias arrived.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    internal interface IRespSortedSetCommands
    {
        /// <summary>
        /// Members arrive already paired with their scores as RespScoredMember, and the remaining
        /// flags stay unparsed in options.
        /// </summary>
        [RespCommand("ZADD")]
        long SortedSetAdd(string key,
            IList<RespScoredMember> members, RespArgs options)
            => throw RespNotSupported.For("ZADD");

        [RespCommand("ZINCRBY")]
        double SortedSetIncrementBy(string key, byte[] member, double delta)
            => throw RespNotSupported.For("ZINCRBY");

        [RespCommand("ZREM")]
        long SortedSetRemove(string key, IList<byte[]> members)
            => throw RespNotSupported.For("ZREM");

        /// <summary>
        /// The nullable return lets an implementation report no score separately from a score of
        /// zero.
        /// </summary>
        [RespCommand("ZSCORE")]
        double? SortedSetScore(string key, byte[] member)
            => throw RespNotSupported.For("ZSCORE");

        [RespCommand("ZMSCORE")]
        IList<double?> SortedSetScores(string key,
            IList<byte[]> members)
            => throw RespNotSupported.For("ZMSCORE");

        /// <summary>
        /// The reverse flag is the only parameter that tells ZRANK from ZREVRANK, and the refusal
        /// names ZRANK for both.
        /// </summary>
        [RespCommand("ZRANK", "ZREVRANK")]
        long? SortedSetRank(string key, byte[] member, bool reverse)
            => throw RespNotSupported.For("ZRANK");

        /// <summary>
        /// Six range forms share this handler, so everything that tells them apart, such as bounds
        /// and modifiers, has to be read from args.
        /// </summary>
        [RespCommand("ZRANGE", "ZREVRANGE", "ZRANGEBYSCORE",
            "ZREVRANGEBYSCORE", "ZRANGEBYLEX", "ZREVRANGEBYLEX")]
        RespReply SortedSetRange(string key, RespArgs args)
            => throw RespNotSupported.For("ZRANGE");

        [RespCommand("ZRANGESTORE")]
        long SortedSetRangeAndStore(string destination, string key,
            RespArgs args)
            => throw RespNotSupported.For("ZRANGESTORE");

        [RespCommand("ZREMRANGEBYRANK", "ZREMRANGEBYSCORE",
            "ZREMRANGEBYLEX")]
        long SortedSetRemoveRange(string key, RespArgs args)
            => throw RespNotSupported.For("ZREMRANGEBYRANK");

        [RespCommand("ZCARD")]
        long SortedSetCardinality(string key)
            => throw RespNotSupported.For("ZCARD");

        [RespCommand("ZCOUNT", "ZLEXCOUNT")]
        long SortedSetCount(string key, RespArgs range)
            => throw RespNotSupported.For("ZCOUNT");

        /// <summary>
        /// The highest flag is all that separates ZPOPMAX from ZPOPMIN, and count gives how many
        /// members to pop.
        /// </summary>
        [RespCommand("ZPOPMIN", "ZPOPMAX")]
        IList<RespScoredMember> SortedSetPop(string key,
            bool highest, int count)
            => throw RespNotSupported.For("ZPOPMIN");

        /// <summary>
        /// The keys are a list and the timeout is fractional seconds held as a double.
        /// </summary>
        [RespCommand("BZPOPMIN", "BZPOPMAX")]
        RespReply SortedSetBlockingPop(IList<string> keys,
            bool highest, double timeoutSeconds)
            => throw RespNotSupported.For("BZPOPMIN");

        [RespCommand("ZRANDMEMBER")]
        RespReply SortedSetRandomMember(string key, RespArgs args)
            => throw RespNotSupported.For("ZRANDMEMBER");

        [RespCommand("ZSCAN")]
        RespReply SortedSetScan(string key, RespArgs args)
            => throw RespNotSupported.For("ZSCAN");
        /// <summary>
        /// The operation string is the only input naming which of the three combinations was asked
        /// for.
        /// </summary>
        [RespCommand("ZUNION", "ZINTER", "ZDIFF")]
        RespReply SortedSetCombine(string operation, RespArgs args)
            => throw RespNotSupported.For("ZUNION");
        [RespCommand("ZUNIONSTORE", "ZINTERSTORE", "ZDIFFSTORE")]
        long SortedSetCombineAndStore(string operation,
            string destination, RespArgs args)
            => throw RespNotSupported.For("ZUNIONSTORE");
        [RespCommand("ZINTERCARD")]
        long SortedSetIntersectionCardinality(RespArgs args)
            => throw RespNotSupported.For("ZINTERCARD");
        [RespCommand("ZMPOP")]
        RespReply SortedSetPopMany(RespArgs args)
            => throw RespNotSupported.For("ZMPOP");
        [RespCommand("BZMPOP")]
        RespReply SortedSetBlockingPopMany(RespArgs args)
            => throw RespNotSupported.For("BZMPOP");
    }
}
