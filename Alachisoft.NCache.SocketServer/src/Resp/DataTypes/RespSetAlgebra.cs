/*
 * Runs the Redis-style set combination, membership, move and scan commands over sets stored
 * through RespDataTypeGateway, writing each reply through RespWriter. Every public handler answers
 * bad input with an error reply and still returns Continue. Combine, CombineAndStore and InterCard
 * all go through Compute, which loads each key's members, decoded by Members from stored tagged
 * values, and applies the set operation. Scan pages over a bytewise-sorted member list and uses
 * the list index as its cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.PubSub;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// RESP executions for <c>SUNION</c>, <c>SINTER</c>, <c>SDIFF</c>,
    /// <c>SINTERSTORE</c>, <c>SUNIONSTORE</c>, <c>SDIFFSTORE</c>,
    /// <c>SINTERCARD</c>, <c>SMISMEMBER</c>, <c>SMOVE</c>, and
    /// <c>SSCAN</c>, over the existing cache API.
    /// </summary>
    internal static class RespSetAlgebra
    {
        private const int DefaultScanCount = 10;

        /// <summary>
        /// Every argument is a source key, and op selects the operation in Compute, where any value
        /// other than SUNION or SINTER is treated as a difference; the reply is a flat array of
        /// member bulk strings.
        /// </summary>
        public static RespCommandOutcome Combine(RespRequest request, RespWriter writer,
            RespDataTypeGateway dt, string op)
        {
            if (request.ArgCount < 1) return WrongArgs(writer, op.ToLowerInvariant());
            var keys = new List<string>(request.ArgCount);
            for (int i = 0; i < request.ArgCount; i++) keys.Add(Text(request.GetArg(i)));
            List<byte[]> result;
            // When Compute returns false it has already written the WRONGTYPE error.
            if (!Compute(op, keys, dt, writer, out result)) return RespCommandOutcome.Continue;
            writer.WriteArrayHeader(result.Count);
            foreach (var member in result) writer.WriteBulkString(member);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// The first argument is the destination and the rest are sources; Compute reads all
        /// sources before anything is written, so the destination may also appear among them.
        /// </summary>
        public static RespCommandOutcome CombineAndStore(RespRequest request,
            RespWriter writer, RespDataTypeGateway dt, string op)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, op.ToLowerInvariant() + "store");
            var destination = Text(request.GetArg(0));
            var keys = new List<string>(request.ArgCount - 1);
            for (int i = 1; i < request.ArgCount; i++) keys.Add(Text(request.GetArg(i)));
            List<byte[]> result;
            if (!Compute(op, keys, dt, writer, out result)) return RespCommandOutcome.Continue;
            // An empty result removes the destination instead of leaving an empty set, and the
            // reply is 0.
            if (result.Count == 0)
            {
                new RespStreamStore(dt).Delete(destination);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            if (!dt.Ensure(destination, DistributedDataType.Set))
            {
                // This command family replaces its destination wholesale;
                // a value that still cannot hold a set remains WRONGTYPE.
                new RespStreamStore(dt).Delete(destination);
                if (!dt.Ensure(destination, DistributedDataType.Set))
                    return WrongType(writer);
            }

            // Clearing and adding under one lock replaces the old contents, so a destination
            // holding a and b that stores the result c ends up holding only c.
            using (dt.Lock(destination))
            {
                dt.Clear(destination, DistributedDataType.Set);
                dt.SetAdd(destination, result);
            }
            writer.WriteInteger(result.Count);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Parses numkeys key [key ...] [LIMIT n]; the arguments 2 a b LIMIT 1 give count 2, keys a
        /// and b, option index 3 and limit 1, so an intersection of three members replies 1, while
        /// LIMIT 0 or no LIMIT reports the full cardinality.
        /// </summary>
        public static RespCommandOutcome InterCard(RespRequest request,
            RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "sintercard");
            long count;
            if (!TryInteger(request.GetArg(0), out count))
            {
                writer.WriteError("ERR numkeys should be greater than 0");
                return RespCommandOutcome.Continue;
            }
            if (count <= 0)
            {
                writer.WriteError("ERR numkeys should be greater than 0");
                return RespCommandOutcome.Continue;
            }
            if (count > request.ArgCount - 1)
            {
                writer.WriteError("ERR Number of keys can't be greater than number of args");
                return RespCommandOutcome.Continue;
            }
            // At this point count lies between 1 and ArgCount - 1, so the int casts cannot
            // truncate.
            var keys = new List<string>((int)count);
            for (int i = 1; i <= count; i++) keys.Add(Text(request.GetArg(i)));
            long limit = 0;
            int option = (int)count + 1;
            if (option < request.ArgCount)
            {
                if (!request.ArgEquals(option, "LIMIT") || option + 1 >= request.ArgCount)
                    return SyntaxError(writer);
                if (!TryInteger(request.GetArg(option + 1), out limit) || limit < 0)
                {
                    writer.WriteError("ERR LIMIT can't be negative");
                    return RespCommandOutcome.Continue;
                }
                // LIMIT is terminal; extra text is a syntax error.
                if (option + 2 != request.ArgCount) return SyntaxError(writer);
            }
            List<byte[]> result;
            if (!Compute("SINTER", keys, dt, writer, out result))
                return RespCommandOutcome.Continue;
            long cardinality = result.Count;
            if (limit > 0 && cardinality > limit) cardinality = limit;
            writer.WriteInteger(cardinality);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Replies with one 0 or 1 per member argument, in argument order; a missing key yields all
        /// zeros, and a key of another type yields WRONGTYPE before any output.
        /// </summary>
        public static RespCommandOutcome MIsMember(RespRequest request,
            RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "smismember");
            var key = Text(request.GetArg(0));
            bool existed;
            // Callers in this class treat the out flag as meaning the key holds another type, and
            // the return value as meaning it holds a set.
            bool exists = dt.Exists(key, DistributedDataType.Set, out existed);
            if (existed) return WrongType(writer);
            writer.WriteArrayHeader(request.ArgCount - 1);
            for (int i = 1; i < request.ArgCount; i++)
            {
                var member = request.GetArg(i) ?? new byte[0];
                writer.WriteInteger(exists && dt.SetContains(key, member) ? 1 : 0);
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Takes exactly three arguments and replies 1 when the member was removed from the source
        /// or source equals destination, and 0 when the source is missing or lacks the member.
        /// </summary>
        public static RespCommandOutcome Move(RespRequest request,
            RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3) return WrongArgs(writer, "smove");
            var source = Text(request.GetArg(0));
            var destination = Text(request.GetArg(1));
            var member = request.GetArg(2) ?? new byte[0];

            bool sourceExists;
            if (!dt.Exists(source, DistributedDataType.Set, out sourceExists))
            {
                if (sourceExists) return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            bool destinationExists;
            // The destination's type is checked before membership, so a destination of another
            // type gives WRONGTYPE even when the source lacks the member.
            dt.Exists(destination, DistributedDataType.Set, out destinationExists);
            if (destinationExists) return WrongType(writer);
            if (!dt.SetContains(source, member))
            {
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            if (string.Equals(source, destination, StringComparison.Ordinal))
            {
                writer.WriteInteger(1);
                return RespCommandOutcome.Continue;
            }

            // The member is added to the destination before it is removed
            // from the source.
            if (!dt.Ensure(destination, DistributedDataType.Set))
                return WrongType(writer);
            using (dt.Lock(destination))
                dt.SetAdd(destination, new List<byte[]> { member });
            int removed;
            // Each lock covers only its own key's step, and an emptied source is deleted under the
            // source lock so that no empty set remains.
            using (dt.Lock(source))
            {
                removed = dt.SetRemove(source, new List<byte[]> { member });
                if (dt.Count(source, DistributedDataType.Set) == 0) dt.DeleteKey(source);
            }
            writer.WriteInteger(removed > 0 ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Options may come in any order, and a repeated one overrides the earlier one; the cursor
        /// is an index into the sorted member list.
        /// </summary>
        public static RespCommandOutcome Scan(RespRequest request, RespWriter writer,
            RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "sscan");
            var key = Text(request.GetArg(0));
            long cursor;
            if (!TryInteger(request.GetArg(1), out cursor) || cursor < 0)
            {
                writer.WriteError("ERR invalid cursor");
                return RespCommandOutcome.Continue;
            }

            byte[] pattern = null;
            long count = DefaultScanCount;
            // An option word without a following value, an unknown word, or a COUNT below 1 all
            // give a syntax error.
            for (int i = 2; i < request.ArgCount; i++)
            {
                if (request.ArgEquals(i, "MATCH") && i + 1 < request.ArgCount)
                    pattern = request.GetArg(++i);
                else if (request.ArgEquals(i, "COUNT") && i + 1 < request.ArgCount)
                {
                    if (!TryInteger(request.GetArg(++i), out count) || count < 1)
                        return SyntaxError(writer);
                }
                else return SyntaxError(writer);
            }

            bool existed;
            if (!dt.Exists(key, DistributedDataType.Set, out existed))
            {
                if (existed) return WrongType(writer);
                WriteScanReply(writer, 0, new List<byte[]>());
                return RespCommandOutcome.Continue;
            }

            var members = Members(key, dt);
            // Sorting by bytes gives the same index order on each call while the set is unchanged,
            // which is what lets a plain index work as the cursor.
            members.Sort(CompareBytes);
            // From cursor 0, a compact set is returned whole in one page whatever COUNT says.
            long limit = cursor == 0 && IsCompactSet(members) ? long.MaxValue : count;
            var page = new List<byte[]>();
            long next = cursor;
            // The limit bounds the matches put in the page, not the members examined; with 600
            // members, cursor 0, COUNT 10 and no MATCH, the page holds members 0 to 9 and the next
            // cursor is 10.
            while (next < members.Count && page.Count < limit)
            {
                var member = members[(int)next++];
                if (pattern == null || RespGlob.IsMatch(Encode(pattern), Encode(member)))
                    page.Add(member);
            }
            // Reaching the end, including a cursor already past it, reports cursor 0.
            WriteScanReply(writer, next >= members.Count ? 0 : next, page);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Returns false after writing WRONGTYPE if any key holds another type, and missing keys
        /// count as empty sets. Members are keyed by Encode so that byte arrays compare by content.
        /// </summary>
        private static bool Compute(string op, IList<string> keys,
            RespDataTypeGateway dt, RespWriter writer, out List<byte[]> result)
        {
            result = null;
            var sets = new List<HashSet<string>>(keys.Count);
            var maps = new List<Dictionary<string, byte[]>>(keys.Count);
            foreach (var key in keys)
            {
                bool existed;
                bool exists = dt.Exists(key, DistributedDataType.Set, out existed);
                if (existed) { WrongType(writer); return false; }
                var map = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                if (exists)
                    foreach (var member in Members(key, dt)) map[Encode(member)] = member;
                sets.Add(new HashSet<string>(map.Keys, StringComparer.Ordinal));
                maps.Add(map);
            }

            HashSet<string> selected;
            switch (op)
            {
                case "SUNION":
                    selected = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var set in sets) selected.UnionWith(set);
                    break;
                case "SINTER":
                    int smallest = 0;
                    for (int i = 1; i < sets.Count; i++)
                        if (sets[i].Count < sets[smallest].Count) smallest = i;
                    selected = new HashSet<string>(sets[smallest], StringComparer.Ordinal);
                    for (int i = 0; i < sets.Count; i++)
                        if (i != smallest) selected.IntersectWith(sets[i]);
                    break;
                // Any other op is a difference: members of the first key that are in no later key.
                // Every caller passes at least one key, so sets[0] exists.
                default:
                    selected = new HashSet<string>(sets[0], StringComparer.Ordinal);
                    for (int i = 1; i < sets.Count; i++) selected.ExceptWith(sets[i]);
                    break;
            }

            result = new List<byte[]>(selected.Count);
            foreach (var map in maps)
            {
                foreach (var pair in map)
                {
                    // Removing from selected filters and deduplicates at once, so each member is
                    // emitted once, in the order of the first key that holds it.
                    if (!selected.Remove(pair.Key)) continue;
                    result.Add(pair.Value);
                }
                if (selected.Count == 0) break;
            }
            return true;
        }

        /// <summary>
        /// A stored member that decodes to null becomes the empty byte string.
        /// </summary>
        private static List<byte[]> Members(string key, RespDataTypeGateway dt)
        {
            var tagged = dt.All(key, DistributedDataType.Set);
            var members = new List<byte[]>(tagged.Count);
            foreach (var member in tagged)
                members.Add(RespValueCodec.FromTagged(member) ?? new byte[0]);
            return members;
        }

        /// <summary>
        /// Each byte maps to the char with the same code, so distinct arrays give distinct strings
        /// and ordinal string order matches byte order.
        /// </summary>
        private static string Encode(byte[] value)
        {
            if (value == null) return string.Empty;
            // Preserve all 256 bytes for the shared glob implementation.
            var chars = new char[value.Length];
            for (int i = 0; i < value.Length; i++) chars[i] = (char)value[i];
            return new string(chars);
        }

        /// <summary>
        /// Returns true for at most 512 members that are all canonical integers, or for at most 128
        /// members each no longer than 64 bytes; 200 integers qualify, 200 short words do not, and
        /// an empty list qualifies.
        /// </summary>
        private static bool IsCompactSet(List<byte[]> members)
        {
            if (members.Count > 512) return false;
            bool allIntegers = true;
            bool compactText = true;
            foreach (var member in members)
            {
                if (allIntegers)
                {
                    long integer;
                    // The round-trip compare rejects forms such as 012, +5 or -0, which parse but
                    // print differently.
                    if (member.Length == 0 || member.Length > 20
                        || !long.TryParse(Encoding.ASCII.GetString(member),
                            NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                            out integer)
                        || Encoding.ASCII.GetString(member) != integer.ToString(CultureInfo.InvariantCulture))
                        allIntegers = false;
                }
                if (member.Length > 64) compactText = false;
            }
            return allIntegers || (members.Count <= 128 && compactText);
        }

        /// <summary>
        /// Uses unsigned bytewise order and puts the shorter array first on a shared prefix, so ab
        /// sorts before abc and abc before b; null sorts first.
        /// </summary>
        private static int CompareBytes(byte[] left, byte[] right)
        {
            if (left == right) return 0;
            if (left == null) return -1;
            if (right == null) return 1;
            int length = left.Length < right.Length ? left.Length : right.Length;
            for (int i = 0; i < length; i++)
            {
                if (left[i] == right[i]) continue;
                return left[i] < right[i] ? -1 : 1;
            }
            return left.Length.CompareTo(right.Length);
        }

        private static void WriteScanReply(RespWriter writer, long cursor,
            IList<byte[]> page)
        {
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(cursor.ToString(CultureInfo.InvariantCulture));
            writer.WriteArrayHeader(page.Count);
            foreach (var member in page) writer.WriteBulkString(member);
        }

        /// <summary>
        /// Accepts an optional sign and digits only, with no surrounding spaces; null, empty or
        /// out-of-range input returns false.
        /// </summary>
        private static bool TryInteger(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0) return false;
            return long.TryParse(Encoding.UTF8.GetString(raw),
                NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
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
            writer.WriteError("ERR wrong number of arguments for '" + command
                + "' command");
            return RespCommandOutcome.Continue;
        }

        private static string Text(byte[] value)
        {
            return value == null ? string.Empty : Encoding.UTF8.GetString(value);
        }
    }
}
