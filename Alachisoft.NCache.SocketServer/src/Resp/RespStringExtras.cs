/*
 * Serves the RESP string commands STRLEN, APPEND, GETRANGE, SETRANGE and EXPIRETIME/PEXPIRETIME on
 * top of the cache gateway. Each command checks its argument count first, writes exactly one reply
 * and returns Continue. APPEND and SETRANGE do a read-modify-write inside the key's lock: they
 * read the current bytes, build a new array, store it with Set, and then re-apply the remaining
 * TTL, because Set drops it. The shared helpers parse integers, map negative indices onto the
 * value, and format the standard error replies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    internal static class RespStringExtras
    {
        /// <summary>STRLEN key - length in bytes; 0 for an absent key.</summary>
        public static RespCommandOutcome StrLen(RespRequest request, RespWriter writer, RespCacheGateway gateway)
        {
            if (request.ArgCount != 1)
            {
                return WrongArgs(writer, "strlen");
            }

            EntryType? type;
            byte[] value = gateway.Get(Text(request.GetArg(0)), out type);
            // Only List, Queue, Set and Dictionary entries are refused. An absent key returns a
            // null value, and the reply is 0.
            if (IsCollection(type))
            {
                return WrongTypeError(writer);
            }

            // The count is in bytes, not characters: a UTF-8 "héllo" reports 6.
            writer.WriteInteger(value == null ? 0 : value.Length);
            return RespCommandOutcome.Continue;
        }

        /// <summary>APPEND key value - appends, returning the new length.</summary>
        public static RespCommandOutcome Append(
            RespRequest request, RespWriter writer, RespCacheGateway gateway, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
            {
                return WrongArgs(writer, "append");
            }

            string key = Text(request.GetArg(0));
            byte[] suffix = request.GetArg(1) ?? Empty;

            int newLength;
            // Holding the lock from the read to the write keeps any other caller that takes the
            // same lock from interleaving its own read-modify-write on this key.
            using (dt.Lock(key))
            {
                // An absent key reads as empty, so APPEND creates it: appending "ab" to a missing
                // key replies 2.
                byte[] current = gateway.Get(key, out _, RespCacheGateway.NewLookupContext()) ?? Empty;
                byte[] combined = new byte[current.Length + suffix.Length];
                Buffer.BlockCopy(current, 0, combined, 0, current.Length);
                Buffer.BlockCopy(suffix, 0, combined, current.Length, suffix.Length);

                // Append must KEEP the key's expiry, which a plain Set drops. Read it
                // before the write and re-apply it after.
                long ttlMs = gateway.GetTtlMilliseconds(key);
                gateway.Set(key, combined, null);
                // GetTtlMilliseconds returns -1 for no expiry and -2 for absent, so only a real
                // remaining span is re-applied, as an absolute time of now plus that span.
                if (ttlMs >= 0)
                {
                    gateway.AddExpiration(key, gateway.CreateAbsoluteExpiration(
                        DateTime.UtcNow.AddMilliseconds(ttlMs)));
                }

                // The length is captured inside the lock and written as the reply after the lock
                // is released.
                newLength = combined.Length;
            }

            writer.WriteInteger(newLength);
            return RespCommandOutcome.Continue;
        }

        /// <summary>GETRANGE key start end - inclusive, negative indices from the end.</summary>
        public static RespCommandOutcome GetRange(
            RespRequest request, RespWriter writer, RespCacheGateway gateway)
        {
            if (request.ArgCount != 3)
            {
                return WrongArgs(writer, "getrange");
            }

            long start, end;
            // Both bounds must parse before the cache is read; "abc" or an empty argument gives
            // the integer error.
            if (!TryLong(request.GetArg(1), out start) || !TryLong(request.GetArg(2), out end))
            {
                return NotAnInteger(writer);
            }

            byte[] value = gateway.Get(Text(request.GetArg(0)));
            // A missing or empty value replies with an empty bulk string, not null.
            if (value == null || value.Length == 0)
            {
                writer.WriteBulkString(Empty);
                return RespCommandOutcome.Continue;
            }

            int length = value.Length;
            // Worked example on a 10-byte value: start -3 and end -1 become 7 and 9, giving 3
            // bytes. End 100 is clamped to 9. Start -100 becomes -90 and is clamped to 0.
            int from = Normalise(start, length);
            int to = Normalise(end, length);
            if (from < 0)
            {
                from = 0;
            }
            if (to >= length)
            {
                to = length - 1;
            }

            // This covers a reversed range (start 5, end 2) and a start past the end (start 12 on
            // 10 bytes). Both reply empty.
            if (from > to || from >= length)
            {
                writer.WriteBulkString(Empty);
                return RespCommandOutcome.Continue;
            }

            // Both ends are inclusive, hence the +1.
            byte[] slice = new byte[to - from + 1];
            Buffer.BlockCopy(value, from, slice, 0, slice.Length);
            writer.WriteBulkString(slice);
            return RespCommandOutcome.Continue;
        }

        /// <summary>SETRANGE key offset value - pads with zero octets when the offset is past the end.</summary>
        public static RespCommandOutcome SetRange(
            RespRequest request, RespWriter writer, RespCacheGateway gateway, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
            {
                return WrongArgs(writer, "setrange");
            }

            long offset;
            if (!TryLong(request.GetArg(1), out offset))
            {
                return NotAnInteger(writer);
            }
            // A negative offset is refused before the lock is taken or the cache is read.
            if (offset < 0)
            {
                writer.WriteError("ERR offset is out of range");
                return RespCommandOutcome.Continue;
            }

            string key = Text(request.GetArg(0));
            byte[] patch = request.GetArg(2) ?? Empty;

            int newLength;
            using (dt.Lock(key))
            {
                // As in APPEND, a missing key reads as empty, so SETRANGE can create it.
                byte[] current = gateway.Get(key, out _, RespCacheGateway.NewLookupContext()) ?? Empty;

                if (patch.Length == 0)
                {
                    // Empty patch modifies nothing and creates nothing - returns the size.
                    writer.WriteInteger(current.Length);
                    return RespCommandOutcome.Continue;
                }

                // The check is done in long arithmetic before anything is allocated. For example,
                // offset 536870910 with a 3-byte patch reaches 536870913, which is over the limit.
                if (offset + patch.Length > MaxStringLength)
                {
                    writer.WriteError("ERR string exceeds maximum allowed size");
                    return RespCommandOutcome.Continue;
                }

                // Example: current "Hello" (5 bytes), offset 7, patch "ab" gives 9 bytes. A new
                // array starts zeroed, so bytes 5 and 6 stay zero octets.
                int end = (int)Math.Max(current.Length, offset + patch.Length);
                byte[] combined = new byte[end];
                Buffer.BlockCopy(current, 0, combined, 0, current.Length);
                // The cast cannot overflow because offset + patch.Length is at most
                // MaxStringLength, which is below int.MaxValue.
                Buffer.BlockCopy(patch, 0, combined, (int)offset, patch.Length);
                // The TTL is read just before Set and re-applied after it, as in APPEND, so the
                // key keeps its expiry.
                long ttlMs = gateway.GetTtlMilliseconds(key);
                gateway.Set(key, combined, null);
                if (ttlMs >= 0)
                {
                    gateway.AddExpiration(key, gateway.CreateAbsoluteExpiration(
                        DateTime.UtcNow.AddMilliseconds(ttlMs)));
                }
                newLength = combined.Length;
            }

            writer.WriteInteger(newLength);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// EXPIRETIME / PEXPIRETIME - the absolute expiry as UNIX seconds / milliseconds.
        /// Returns -1 for no expiry and -2 for an absent key, matching Redis, which applies
        /// the same sentinels to its absolute time that TTL/PTTL apply to the remaining span.
        /// </summary>
        public static RespCommandOutcome ExpireTime(
            RespRequest request, RespWriter writer, RespCacheGateway gateway, long divisor)
        {
            if (request.ArgCount != 1)
            {
                // A divisor of 1000 means seconds (EXPIRETIME); any other value takes the
                // milliseconds path.
                return WrongArgs(writer, divisor == 1000 ? "expiretime" : "pexpiretime");
            }

            string key = Text(request.GetArg(0));
            long remainingMs = gateway.GetTtlMilliseconds(key);

            // Absent (-2) and no-expiry (-1) are passed through as they are; adding either
            // to the current time would return a plausible but meaningless timestamp.
            if (remainingMs == -2 || remainingMs == -1)
            {
                writer.WriteInteger(remainingMs);
                return RespCommandOutcome.Continue;
            }

            long absoluteMs = NowMs() + remainingMs;
            // Example: now = 10000 ms and 2500 ms remaining gives 12500. EXPIRETIME reports 12,
            // because integer division truncates.
            writer.WriteInteger(divisor == 1000 ? absoluteMs / 1000 : absoluteMs);
            return RespCommandOutcome.Continue;
        }

        private static long NowMs()
        {
            // Milliseconds since the UNIX epoch, in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static int Normalise(long index, int length)
        {
            // A negative index counts back from the end: -2 on length 5 gives 3. The result is
            // clamped to the int range, e.g. 2^40 becomes int.MaxValue. It can still lie before 0
            // or past the end, and GetRange clamps that afterwards.
            long position = index < 0 ? length + index : index;
            if (position < int.MinValue) { return int.MinValue; }
            if (position > int.MaxValue) { return int.MaxValue; }
            return (int)position;
        }

        private static bool TryLong(byte[] value, out long result)
        {
            result = 0;
            // Null or empty input fails. NumberStyles.Integer accepts a sign and surrounding
            // whitespace, so " -3" parses.
            return value != null && value.Length > 0
                && long.TryParse(System.Text.Encoding.UTF8.GetString(value),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        private static RespCommandOutcome NotAnInteger(RespWriter writer)
        {
            writer.WriteError("ERR value is not an integer or out of range");
            return RespCommandOutcome.Continue;
        }

        // ------------------------------------------------------------------ helpers

        private static bool IsCollection(EntryType? type)
        {
            // String and Counter entries are not listed here, so STRLEN does not refuse them.
            return type.HasValue && (type.Value == EntryType.List || type.Value == EntryType.Queue
                || type.Value == EntryType.Set || type.Value == EntryType.Dictionary);
        }

        private static RespCommandOutcome WrongTypeError(RespWriter writer)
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

        /// <summary>
        /// A shared zero-length array, used for absent values and empty replies; having no
        /// elements, it can never be changed.
        /// </summary>
        private static readonly byte[] Empty = new byte[0];

        // Redis strings are limited to 512 megabytes.
        private const long MaxStringLength = 512L * 1024 * 1024;
    }
}
