/*
 * Implements the Redis hash commands HINCRBY, HINCRBYFLOAT, HRANDFIELD and HSCAN against a
 * dictionary-typed key reached through RespDataTypeGateway, writing each reply through RespWriter.
 * Each command checks its argument count and parses its numeric arguments before it touches the
 * key, then checks the key's type through Ensure or Exists. The two increment commands read the
 * current field with FieldValue, compute the new number under the key's lock, and write it back
 * with Store as UTF-8 text, so the next increment parses that same text. HRANDFIELD and HSCAN take
 * a snapshot of every pair with AllPairs and work on that list in memory. Every path, errors
 * included, returns Continue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.PubSub;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Hash commands beyond the basic set -- increment-by, random field and SCAN. Every
    /// mutation runs under <see cref="RespDataTypeGateway.Lock"/>. The increment math follows
    /// Redis's integer rules: parse with the same grammar INCRBY uses on a string, guard the
    /// overflow, and answer NaN/Infinity as "would produce" -- never as a stored value.
    /// </summary>
    internal static class RespHashExtras
    {
        /// <summary>
        /// Page size HSCAN uses when no COUNT option is given; an explicit COUNT must be at least
        /// 1.
        /// </summary>
        private const int DefaultScanCount = 10;

        /// <summary>
        /// HINCRBY key field delta. The delta is parsed before the type check, so a bad delta
        /// reports the integer error even on a key of another type. A missing field counts as 0:
        /// incrementing an absent field by 5 stores "5" and replies 5.
        /// </summary>
        public static RespCommandOutcome HIncrBy(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3) return WrongArgs(writer, "hincrby");
            string key = Text(request.GetArg(0));
            string field = Text(request.GetArg(1));
            if (!TryLong(request.GetArg(2), out long delta)) return NotAnInteger(writer);
            if (!dt.Ensure(key, DistributedDataType.Dictionary)) return WrongType(writer);

            long value;
            using (dt.Lock(key))
            {
                // FieldValue returns null for a missing field, which leaves existing at 0. A
                // present field holding text such as "abc" or "1.5" fails TryLong, and the stored
                // value is left unchanged.
                byte[] current = FieldValue(dt, key, field);
                long existing = 0L;
                if (current != null && !TryLong(current, out existing))
                {
                    writer.WriteError("ERR hash value is not an integer");
                    return RespCommandOutcome.Continue;
                }
                // Checked before adding, so the sum never wraps: existing 9223372036854775800 with
                // delta 10 is refused rather than turning negative.
                if (WouldOverflow(existing, delta))
                {
                    writer.WriteError("ERR increment or decrement would overflow");
                    return RespCommandOutcome.Continue;
                }
                value = existing + delta;
                // Stored as invariant-culture decimal text, the same grammar TryLong reads back on
                // the next increment.
                Store(dt, key, field,
                    Encoding.UTF8.GetBytes(value.ToString(CultureInfo.InvariantCulture)));
            }
            writer.WriteInteger(value);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// HINCRBYFLOAT key field delta. A missing field starts from 0.0; an existing "5" plus
        /// delta "1.5" gives 6.5, which is stored and replied as "6.5".
        /// </summary>
        public static RespCommandOutcome HIncrByFloat(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3) return WrongArgs(writer, "hincrbyfloat");
            string key = Text(request.GetArg(0));
            string field = Text(request.GetArg(1));
            if (!TryDouble(request.GetArg(2), out double delta))
            {
                writer.WriteError("ERR value is not a valid float");
                return RespCommandOutcome.Continue;
            }
            if (!dt.Ensure(key, DistributedDataType.Dictionary)) return WrongType(writer);

            string formatted;
            using (dt.Lock(key))
            {
                byte[] current = FieldValue(dt, key, field);
                double existing = 0.0;
                // A stored value that TryDouble cannot parse gets the hash-value error, which is
                // distinct from the argument error reported above.
                if (current != null && !TryDouble(current, out existing)) return NotAFloat(writer);
                double sum = existing + delta;
                // An infinite delta always lands here: inf plus any finite value is infinite, and
                // inf plus -inf is NaN. So the "inf" spellings that TryDouble accepts can never
                // reach storage.
                if (double.IsNaN(sum) || double.IsInfinity(sum))
                {
                    // Rejected BEFORE any write -- the stored value is untouched.
                    writer.WriteError("ERR increment would produce NaN or Infinity");
                    return RespCommandOutcome.Continue;
                }
                // The reply is the exact string that was stored.
                formatted = FormatDouble(sum);
                Store(dt, key, field, Encoding.UTF8.GetBytes(formatted));
            }
            writer.WriteBulkString(formatted);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// HRANDFIELD key [count [WITHVALUES]]. Without a count, the reply is one field name or
        /// null. With a count, the reply is always an array, even when empty.
        /// </summary>
        public static RespCommandOutcome HRandField(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 1 || request.ArgCount > 3) return WrongArgs(writer, "hrandfield");
            string key = Text(request.GetArg(0));
            bool asked = request.ArgCount >= 2;
            long count = 1L;
            if (asked && !TryLong(request.GetArg(1), out count)) return NotAnInteger(writer);
            bool withValues = false;
            if (request.ArgCount == 3)
            {
                // WITHVALUES is recognised only as the third argument, after a count; any other
                // word there is a syntax error.
                if (!request.ArgEquals(2, "WITHVALUES")) return SyntaxError(writer);
                withValues = true;
            }
            // Exists returning false with exists set means the key holds another type. With exists
            // clear, the key is missing and answers like an empty hash.
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool exists))
            {
                if (exists) return WrongType(writer);
                if (asked) writer.WriteEmptyArray(); else writer.WriteNull();
                return RespCommandOutcome.Continue;
            }
            List<KeyValuePair<string, ExtendedJsonValueBase>> fields = dt.AllPairs(key);
            if (fields.Count == 0) { if (asked) writer.WriteEmptyArray(); else writer.WriteNull(); return RespCommandOutcome.Continue; }
            // A new Random is made per call; each pick is a uniform index into the snapshot in
            // fields.
            Random random = new Random();

            if (!asked)
            {
                KeyValuePair<string, ExtendedJsonValueBase> one = fields[random.Next(fields.Count)];
                writer.WriteBulkString(Encoding.UTF8.GetBytes(one.Key));
                return RespCommandOutcome.Continue;
            }

            List<KeyValuePair<string, ExtendedJsonValueBase>> picked = new List<KeyValuePair<string, ExtendedJsonValueBase>>();
            // A count of 0 falls into the positive branch, where wanted is 0 and the reply is an
            // empty array.
            if (count < 0)
            {
                // A negative count REPEATS, so the result may be LONGER than the hash. The picks
                // are written as they are drawn; the reply length must fit the array header.
                long limit = withValues ? int.MaxValue / 2 : int.MaxValue;
                // The limit is halved with WITHVALUES because each pick writes two elements. Count
                // -1500000000 with values would need 3000000000 entries, beyond int range, so it
                // is refused.
                if (count < -limit)
                {
                    writer.WriteError("ERR value is out of range");
                    return RespCommandOutcome.Continue;
                }
                // The cast is in range because -count is at most limit. Count -3 writes three
                // picks, which may name the same field more than once.
                int times = (int)(-count);
                writer.WriteArrayHeader(withValues ? times * 2 : times);
                for (int taken = 0; taken < times; taken++)
                {
                    KeyValuePair<string, ExtendedJsonValueBase> pair = fields[random.Next(fields.Count)];
                    writer.WriteBulkString(Encoding.UTF8.GetBytes(pair.Key));
                    if (withValues) writer.WriteBulkString(RespValueCodec.FromRaw(pair.Value) ?? new byte[0]);
                }
                return RespCommandOutcome.Continue;
            }
            else
            {
                // A positive count is DISTINCT fields, at most the whole hash -- a partial
                // Fisher-Yates over the listing, so no field repeats.
                List<KeyValuePair<string, ExtendedJsonValueBase>> pool = new List<KeyValuePair<string, ExtendedJsonValueBase>>(fields);
                // wanted is the smaller of count and the hash size: count 5 on a three-field hash
                // returns all three fields in random order.
                long wanted = count < pool.Count ? count : pool.Count;
                for (long taken = 0; taken < wanted; taken++)
                {
                    // Each drawn element is removed from pool, so later draws cannot repeat it.
                    int index = random.Next(pool.Count);
                    picked.Add(pool[index]);
                    pool.RemoveAt(index);
                }
            }

            writer.WriteArrayHeader(withValues ? picked.Count * 2 : picked.Count);
            foreach (var pair in picked)
            {
                writer.WriteBulkString(Encoding.UTF8.GetBytes(pair.Key));
                if (withValues) writer.WriteBulkString(RespValueCodec.FromRaw(pair.Value) ?? new byte[0]);
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// HSCAN key cursor [MATCH pattern] [COUNT n] [NOVALUES]. The cursor is a position in the
        /// ordinally sorted snapshot of field names, so fields added or removed between calls shift
        /// which fields later pages cover.
        /// </summary>
        public static RespCommandOutcome HScan(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "hscan");
            string key = Text(request.GetArg(0));
            if (!TryLong(request.GetArg(1), out long cursor) || cursor < 0L)
            {
                writer.WriteError("ERR invalid cursor");
                return RespCommandOutcome.Continue;
            }
            string match = null;
            long count = DefaultScanCount;
            bool novalues = false;
            for (int i = 2; i < request.ArgCount; i++)
            {
                // MATCH or COUNT given as the last argument, with nothing after it, falls through
                // to the syntax error below. Repeated options are allowed, and the last one wins.
                if (request.ArgEquals(i, "MATCH") && i + 1 < request.ArgCount) { match = Text(request.GetArg(++i)); continue; }
                if (request.ArgEquals(i, "COUNT") && i + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(++i), out count) || count < 1L) return SyntaxError(writer);
                    continue;
                }
                if (request.ArgEquals(i, "NOVALUES")) { novalues = true; continue; }
                return SyntaxError(writer);
            }
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool exists))
            {
                // A missing key scans as one empty page with cursor 0.
                if (exists) return WrongType(writer);
                WriteScanReply(writer, 0L, new List<KeyValuePair<string, byte[]>>(), novalues);
                return RespCommandOutcome.Continue;
            }
            List<KeyValuePair<string, ExtendedJsonValueBase>> pairs = dt.AllPairs(key);
            var materialized = new List<KeyValuePair<string, byte[]>>(pairs.Count);
            // Values are converted to bytes up front, so IsCompactHash can measure them and pages
            // can be written directly.
            foreach (var pair in pairs) materialized.Add(new KeyValuePair<string, byte[]>(pair.Key, RespValueCodec.FromRaw(pair.Value) ?? new byte[0]));
            // A stable field order so the cursor walks deterministically across calls.
            materialized.Sort((l, r) => string.CompareOrdinal(l.Key, r.Key));
            // A SMALL compact hash rides one page whole, so the cursor never moves.
            long pageSize = count;
            // Only a first call can take this path. A hash of three short fields with COUNT 1
            // still comes back whole, with cursor 0.
            if (cursor == 0L && IsCompactHash(materialized)) pageSize = long.MaxValue;
            List<KeyValuePair<string, byte[]>> page = new List<KeyValuePair<string, byte[]>>();
            long index = cursor;
            // COUNT limits the matched fields returned, not the fields examined. Non-matching
            // entries are stepped over without counting, so one page may walk far past cursor plus
            // COUNT.
            while (index < materialized.Count && page.Count < pageSize)
            {
                // index moves past every examined entry, matched or not, so the next call resumes
                // just after the last one looked at.
                KeyValuePair<string, byte[]> pair = materialized[(int)index++];
                if (match != null && !RespGlob.IsMatch(match, pair.Key)) continue;
                page.Add(pair);
            }
            // Reaching the end of the snapshot returns cursor 0, which ends the iteration; a
            // cursor already past the end returns an empty page with 0. With 25 fields, one of
            // them holding a value over 64 bytes, COUNT 10 and no MATCH, the cursors go 0, 10, 20,
            // 0.
            WriteScanReply(writer, index >= materialized.Count ? 0L : index, page, novalues);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Whether the hash still fits the compact encoding: at most 512 fields, every field
        /// and every value at most 64 bytes.
        /// </summary>
        private static bool IsCompactHash(List<KeyValuePair<string, byte[]>> fields)
        {
            if (fields.Count > 512) return false;
            foreach (var pair in fields)
            {
                // Byte counts are compared, not character counts: a 40-character field of two-byte
                // UTF-8 characters is 80 bytes and disqualifies the hash.
                if (Encoding.UTF8.GetByteCount(pair.Key ?? string.Empty) > 64) return false;
                if ((pair.Value?.Length ?? 0) > 64) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one field as raw bytes, or returns null when the field is absent. HashContains is
        /// asked first, so an absent field is never requested from HashGet, and only the first
        /// value returned is used.
        /// </summary>
        private static byte[] FieldValue(RespDataTypeGateway dt, string key, string field)
        {
            if (!dt.HashContains(key, field)) return null;
            var values = dt.HashGet(key, new List<string> { field });
            if (values == null) return null;
            foreach (ExtendedJsonValueBase value in values) return RespValueCodec.FromRaw(value);
            return null;
        }

        private static void Store(RespDataTypeGateway dt, string key, string field, byte[] value)
        {
            // Writes the single field through the gateway's dictionary-based HashSet.
            dt.HashSet(key, new Dictionary<string, byte[]> { { field, value } });
        }

        private static void WriteScanReply(RespWriter writer, long cursor, IList<KeyValuePair<string, byte[]>> page, bool noValues)
        {
            // Reply shape: a two-element array holding the next cursor as a decimal bulk string,
            // then a flat array alternating field and value.
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(cursor.ToString(CultureInfo.InvariantCulture));
            writer.WriteArrayHeader(noValues ? page.Count : page.Count * 2);
            foreach (var pair in page)
            {
                writer.WriteBulkString(Encoding.UTF8.GetBytes(pair.Key));
                // FIELDS-ONLY: the value element is omitted entirely, not emptied.
                if (!noValues) writer.WriteBulkString(pair.Value);
            }
        }

        /// <summary>
        /// Whether adding the delta to the existing value would leave the 64-bit range.
        /// </summary>
        private static bool WouldOverflow(long existing, long delta)
        {
            // Each bound is computed without overflow, because delta's sign moves long.MaxValue or
            // long.MinValue toward zero. With delta long.MinValue, the second bound is MinValue -
            // MinValue = 0, so any negative existing value is refused.
            if (delta > 0L && existing > long.MaxValue - delta) return true;
            if (delta < 0L && existing < long.MinValue - delta) return true;
            return false;
        }

        /// <summary>
        /// The round-trip text of the double, switched to fixed notation where it would use an
        /// exponent, with trailing zeros dropped; the stored text is exactly what HINCRBYFLOAT
        /// returns.
        /// </summary>
        internal static string FormatDouble(double value)
        {
            // "R" gives text that parses back to the same double; 0.1 + 0.2 yields
            // "0.30000000000000004".
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            if (text.IndexOf('E') >= 0 || text.IndexOf('e') >= 0)
                text = value.ToString("F17", CultureInfo.InvariantCulture);
            // Zeros are trimmed only when a decimal point is present, so "100" keeps its zeros;
            // "2.50" becomes "2.5" and "3.0" becomes "3".
            if (text.IndexOf('.') >= 0) text = text.TrimEnd('0').TrimEnd('.');
            return text.Length == 0 ? "0" : text;
        }

        /// <summary>
        /// An INCRBY-family integer: optional sign, digits only, 64-bit range -- no spaces, no
        /// hex, no exponent.
        /// </summary>
        internal static bool TryLong(byte[] raw, out long value)
        {
            value = 0L;
            if (raw == null || raw.Length == 0) return false;
            // AllowLeadingSign permits "+5" and "-5" but not surrounding spaces, a decimal point
            // or thousands separators. A value outside the 64-bit range fails TryParse.
            return long.TryParse(Encoding.UTF8.GetString(raw), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        // An empty or unparseable argument refuses; "inf"/"+inf"/"-inf" spellings are
        // accepted alongside ordinary floats.
        internal static bool TryDouble(byte[] raw, out double value)
        {
            value = 0.0;
            if (raw == null || raw.Length == 0) return false;
            // Unlike TryLong, surrounding whitespace is trimmed here, and NumberStyles.Float also
            // accepts an exponent such as "1.5e3".
            string text = Encoding.UTF8.GetString(raw).Trim();
            if (text.Equals("inf", StringComparison.OrdinalIgnoreCase) || text.Equals("+inf", StringComparison.OrdinalIgnoreCase))
            {
                value = double.PositiveInfinity;
                return true;
            }
            if (text.Equals("-inf", StringComparison.OrdinalIgnoreCase))
            {
                value = double.NegativeInfinity;
                return true;
            }
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Shared by the HINCRBY delta and the HRANDFIELD count. Each error helper writes one error
        /// reply and returns Continue, the same outcome as a success.
        /// </summary>
        private static RespCommandOutcome NotAnInteger(RespWriter writer)
        {
            writer.WriteError("ERR value is not an integer or out of range");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome NotAFloat(RespWriter writer)
        {
            writer.WriteError("ERR hash value is not a float");
            return RespCommandOutcome.Continue;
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
            // A null argument reads as the empty string.
            return value == null ? string.Empty : Encoding.UTF8.GetString(value);
        }
    }
}
