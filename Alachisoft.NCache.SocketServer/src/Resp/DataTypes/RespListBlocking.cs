/*
 * Implements the blocking List pops and moves by handing RespBlockingWait.Until a list of keys, a
 * timeout in milliseconds and an attempt delegate. Each attempt checks types without a lock, then
 * takes the key's lock, reads the length again and pops. Returning true ends the wait, either
 * because an element was taken or because a wrong-type key was found; returning false keeps the
 * client waiting. Results and the wrong-type flag leave the delegate through captured locals,
 * which the command reads after Until returns to choose between WRONGTYPE, a null array on
 * timeout, and the reply. BMove signals its destination so clients parked there can retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.PubSub;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// The List blocking and movement family: BLPOP/BRPOP, BLMOVE/BRPOPLPUSH and BLMPOP. Every
    /// attempt runs under the key's lock, exactly like any other List command; only a key that
    /// is MISSING or EMPTY parks the client, on <see cref="RespBlockingWait"/>'s shared
    /// blocking state.
    /// </summary>
    internal static class RespListBlocking
    {
        /// <summary>
        /// BLPOP/BRPOP key [key ...] timeout. The timeout is always the last argument and every
        /// earlier one is a key. With a empty and b holding [x, y], BLPOP a b 0 pops x and replies
        /// [b, x].
        /// </summary>
        public static RespCommandOutcome BPop(RespRequest request, RespWriter writer, RespDataTypeGateway dt, bool fromHead)
        {
            string name = fromHead ? "blpop" : "brpop";
            if (request.ArgCount < 2) return WrongArgs(writer, name);
            double seconds;
            // TryTimeout leaves seconds at the parsed value, so BadTimeout can tell a negative
            // number from text that did not parse.
            if (!TryTimeout(request.GetArg(request.ArgCount - 1), out seconds)) return BadTimeout(writer, seconds);
            var keys = new List<string>(request.ArgCount - 1);
            for (int i = 0; i < request.ArgCount - 1; i++) keys.Add(Text(request.GetArg(i)));

            string poppedFrom = null;
            byte[] popped = null;
            bool wrongType = false;
            // A blocked popper parks on EVERY key at once; whichever first holds an element wins
            // and the reply names that key (Redis's semantics).
            bool fired = RespBlockingWait.Until(keys, TimeoutMs(seconds), () =>
            {
                foreach (string key in keys)
                {
                    // A wrong-type key stops the whole wait with an error, even if a later key
                    // could have been popped.
                    if (!dt.Exists(key, DistributedDataType.List, out bool exists))
                    {
                        if (!exists) continue;
                        wrongType = true;
                        return true;
                    }
                    using (dt.Lock(key))
                    {
                        // The length is read again under the lock because the Exists check above
                        // ran without it.
                        int count = dt.Count(key, DistributedDataType.List);
                        if (count == 0) continue;
                        int index = fromHead ? 0 : count - 1;
                        popped = RespValueCodec.FromRaw(dt.ListItemAt(key, index)) ?? new byte[0];
                        dt.ListRemoveAt(key, index);
                        // An emptied list is deleted, so the key reads as missing to later Exists
                        // checks.
                        if (dt.Count(key, DistributedDataType.List) == 0) dt.DeleteKey(key);
                    }
                    poppedFrom = key;
                    return true;
                }
                return false;
            });
            if (wrongType) return WrongType(writer);
            // A header of -1 writes a null array, the timeout reply.
            if (!fired || poppedFrom == null) { writer.WriteArrayHeader(-1); return RespCommandOutcome.Continue; }
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(Encoding.UTF8.GetBytes(poppedFrom));
            writer.WriteBulkString(popped);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// BRPOPLPUSH source destination timeout, or BLMOVE source destination LEFT|RIGHT
        /// LEFT|RIGHT timeout. Only the source is waited on, and the reply is the moved element
        /// alone.
        /// </summary>
        public static RespCommandOutcome BMove(RespRequest request, RespWriter writer, RespDataTypeGateway dt, bool rpopLpush)
        {
            int expected = rpopLpush ? 3 : 5;
            string name = rpopLpush ? "brpoplpush" : "blmove";
            if (request.ArgCount != expected) return WrongArgs(writer, name);
            string source = Text(request.GetArg(0));
            string destination = Text(request.GetArg(1));
            bool fromHead;
            bool toHead;
            if (rpopLpush)
            {
                fromHead = false;
                toHead = true;
            }
            else
            {
                if (request.ArgEquals(2, "LEFT")) fromHead = true;
                else if (request.ArgEquals(2, "RIGHT")) fromHead = false;
                else return SyntaxError(writer);
                if (request.ArgEquals(3, "LEFT")) toHead = true;
                else if (request.ArgEquals(3, "RIGHT")) toHead = false;
                else return SyntaxError(writer);
            }
            double seconds;
            if (!TryTimeout(request.GetArg(request.ArgCount - 1), out seconds)) return BadTimeout(writer, seconds);

            byte[] moved = null;
            bool wrongType = false;
            bool fired = RespBlockingWait.Until(new List<string> { source }, TimeoutMs(seconds), () =>
            {
                if (!dt.Exists(source, DistributedDataType.List, out bool sourceExists))
                {
                    // A missing source keeps waiting; a source of another type stops the wait with
                    // WRONGTYPE.
                    if (sourceExists) { wrongType = true; return true; }
                    return false;
                }
                // A missing destination is accepted; only a destination holding another type
                // fails.
                if (!dt.Exists(destination, DistributedDataType.List, out bool destinationExists) && destinationExists) { wrongType = true; return true; }
                bool sameList = string.Equals(source, destination, StringComparison.Ordinal);
                // Both keys are locked in ordinal order so that two opposite moves cannot deadlock.
                bool sourceFirst = string.CompareOrdinal(source, destination) <= 0;
                // A move within one list takes a single lock. A null resource in a using statement
                // is allowed and is skipped on disposal.
                using (dt.Lock(sourceFirst ? source : destination))
                using (sameList ? (IDisposable)null : dt.Lock(sourceFirst ? destination : source))
                {
                    int count = dt.Count(source, DistributedDataType.List);
                    if (count == 0) return false;
                    int index = fromHead ? 0 : count - 1;
                    moved = RespValueCodec.FromRaw(dt.ListItemAt(source, index)) ?? new byte[0];
                    // The destination type is checked again under the locks because the
                    // earlier Exists check ran unlocked. On a mismatch the element has not been
                    // removed from the source yet, so nothing is lost.
                    if (!dt.Ensure(destination, DistributedDataType.List)) { wrongType = true; return true; }
                    dt.ListPush(destination, new List<byte[]> { moved }, toHead);
                    // Pushing to the head of the same list shifts the source element right by one.
                    // For [a, b, c] with RIGHT LEFT, c is read at index 2, the push gives [c, a,
                    // b, c], and removing index 3 leaves [c, a, b].
                    dt.ListRemoveAt(source, sameList && toHead ? index + 1 : index);
                    if (dt.Count(source, DistributedDataType.List) == 0) dt.DeleteKey(source);
                }
                // Runs after both locks are released, so clients blocked on destination can try
                // again.
                RespBlockingWait.Signal(destination);
                return true;
            });
            if (wrongType) return WrongType(writer);
            if (!fired || moved == null) { writer.WriteArrayHeader(-1); return RespCommandOutcome.Continue; }
            // Success replies with the element as a bulk string, not as an array.
            writer.WriteBulkString(moved);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Pops up to COUNT elements from the first non-empty key only. Later keys are not touched,
        /// even when count exceeds that list's length.
        /// </summary>
        public static RespCommandOutcome BMPop(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            // BLMPOP timeout numkeys key [key...] <LEFT|RIGHT> [COUNT n]
            if (request.ArgCount < 4) return WrongArgs(writer, "blmpop");
            if (!TryTimeout(request.GetArg(0), out double seconds)) return BadTimeout(writer, seconds);
            if (!TryLong(request.GetArg(1), out long numKeys) || numKeys <= 0L)
            {
                writer.WriteError("ERR numkeys should be greater than 0");
                return RespCommandOutcome.Continue;
            }
            // At least numkeys keys plus the direction word must follow timeout and numkeys:
            // BLMPOP 0 2 a b LEFT has 5 arguments, and 2 is within 5 - 3.
            if (numKeys > request.ArgCount - 3)
            {
                writer.WriteError("ERR syntax error");
                return RespCommandOutcome.Continue;
            }
            // The int casts are in range because numKeys was just bounded by ArgCount.
            var keys = new List<string>((int)numKeys);
            for (int i = 2; i < 2 + numKeys; i++) keys.Add(Text(request.GetArg(i)));
            int tail = (int)numKeys + 2;
            bool fromHead;
            if (request.ArgEquals(tail, "LEFT")) fromHead = true;
            else if (request.ArgEquals(tail, "RIGHT")) fromHead = false;
            else return SyntaxError(writer);
            tail++;
            long count = 1L;
            if (tail < request.ArgCount)
            {
                // COUNT, when present, must be exactly the last two arguments; anything else after
                // the direction is a syntax error.
                if (!request.ArgEquals(tail, "COUNT") || tail + 1 >= request.ArgCount) return SyntaxError(writer);
                if (!TryLong(request.GetArg(tail + 1), out count) || count <= 0L)
                {
                    writer.WriteError("ERR count should be greater than 0");
                    return RespCommandOutcome.Continue;
                }
                if (tail + 2 != request.ArgCount) return SyntaxError(writer);
            }
            string from = null;
            var popped = new List<byte[]>();
            bool wrongType = false;
            bool fired = RespBlockingWait.Until(keys, TimeoutMs(seconds), () =>
            {
                foreach (string key in keys)
                {
                    if (!dt.Exists(key, DistributedDataType.List, out bool exists))
                    {
                        if (!exists) continue;
                        wrongType = true;
                        return true;
                    }
                    using (dt.Lock(key))
                    {
                        int size = dt.Count(key, DistributedDataType.List);
                        if (size == 0) continue;
                        // taken is the smaller of count and size. On [a, b, c, d] with RIGHT and
                        // COUNT 3, the loop pops d, c, b in that order.
                        long taken = count < size ? count : size;
                        for (long step = 0; step < taken; step++)
                        {
                            // The tail index is recomputed on each step because every removal
                            // shortens the list.
                            int index = fromHead ? 0 : dt.Count(key, DistributedDataType.List) - 1;
                            popped.Add(RespValueCodec.FromRaw(dt.ListItemAt(key, index)) ?? new byte[0]);
                            dt.ListRemoveAt(key, index);
                        }
                        if (dt.Count(key, DistributedDataType.List) == 0) dt.DeleteKey(key);
                    }
                    // size was non-zero, so at least one element was popped, and this key is the
                    // one named in the reply.
                    if (popped.Count != 0) { from = key; return true; }
                }
                return false;
            });
            if (wrongType) return WrongType(writer);
            if (!fired || from == null) { writer.WriteArrayHeader(-1); return RespCommandOutcome.Continue; }
            // Reply shape: [key, [elements...]].
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(Encoding.UTF8.GetBytes(from));
            writer.WriteArrayHeader(popped.Count);
            foreach (byte[] element in popped) writer.WriteBulkString(element);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// A Redis timeout (a float of seconds, 0 = block forever): negative, NaN and infinite
        /// values are refused.
        /// </summary>
        private static bool TryTimeout(byte[] raw, out double seconds)
        {
            seconds = 0.0;
            if (raw == null || raw.Length == 0) return false;
            if (!double.TryParse(Text(raw), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return false;
            // The NaN and infinity tests reject parsed values that TryParse can still produce. "0"
            // passes, and "-0.5" fails.
            return !(seconds < 0.0) && !double.IsNaN(seconds) && !double.IsInfinity(seconds);
        }

        private static bool TryLong(byte[] raw, out long value)
        {
            value = 0L;
            if (raw == null || raw.Length == 0) return false;
            // Same grammar as the hash increments: an optional sign and digits, with no spaces.
            return long.TryParse(Text(raw), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        private static RespCommandOutcome BadTimeout(RespWriter writer, double parsed)
        {
            // A parse failure leaves parsed at 0 and gets the out-of-range message, as do NaN and
            // negative infinity. Only a finite negative such as -1 gets the negative message.
            writer.WriteError(parsed < 0.0 && !double.IsNegativeInfinity(parsed)
                ? "ERR timeout is negative" : "ERR timeout is not a float or out of range");
            return RespCommandOutcome.Continue;
        }

        private static long TimeoutMs(double seconds)
        {
            // Rounds up to whole milliseconds: 0.0015 seconds becomes 2 ms, and 0 stays 0.
            return (long)Math.Ceiling(seconds * 1000.0);
        }

        private static RespCommandOutcome SyntaxError(RespWriter writer)
        {
            writer.WriteError("ERR syntax error");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongType(RespWriter writer)
        {
            writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
        {
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        private static string Text(byte[] value)
        {
            return value == null ? string.Empty : Encoding.UTF8.GetString(value);
        }
    }
}
