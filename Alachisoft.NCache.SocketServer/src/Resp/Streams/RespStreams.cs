/*
 * Implements Redis-style streams on top of the distributed data types. RespStreamId is an ordered
 * (ms, seq) pair with text parsing, and RespStreamEntry packs one entry into a single byte array.
 * RespStreamStore keeps those arrays as elements of a list under the user key, with two
 * companions: a counter supplying automatic sequence numbers, and a dictionary holding the last
 * id, group cursors ("g:"), pending entries ("p:group:") and consumer seen stamps ("c:group:").
 * Reads decode the whole list and sort by id, while removals read in list order and delete by
 * index from the highest index down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.SocketServer.Resp.Streams
{
    /// <summary>
    /// Ordered first by Ms, then by Seq; Min is 0-0 and Max has both parts at long.MaxValue, so Min
    /// and Max bound every id that TryParse can produce.
    /// </summary>
    internal struct RespStreamId : IComparable<RespStreamId>
    {
        public readonly long Ms;
        public readonly long Seq;

        public static readonly RespStreamId Min = new RespStreamId(0, 0);
        public static readonly RespStreamId Max = new RespStreamId(long.MaxValue, long.MaxValue);

        public RespStreamId(long ms, long seq) { Ms = ms; Seq = seq; }

        /// <summary>
        /// Seq only breaks ties between equal Ms values, so 5-9 sorts before 6-0.
        /// </summary>
        public int CompareTo(RespStreamId other)
        {
            if (Ms != other.Ms)
                return Ms < other.Ms ? -1 : 1;
            if (Seq != other.Seq)
                return Seq < other.Seq ? -1 : 1;
            return 0;
        }
        /// <summary>
        /// This "ms-seq" text, such as "12-3", is the stored form of the last id, group cursors and
        /// pending-field suffixes, and DeleteEntries also matches ids by it.
        /// </summary>
        public override string ToString() => Ms.ToString(CultureInfo.InvariantCulture) + "-" + Seq.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Accepts "-" (Min), "+" (Max), "ms" or "ms-*" (Seq taken from missingSeq), and "ms-seq";
        /// on false, id is left at Min.
        /// </summary>
        public static bool TryParse(string text, long missingSeq, out RespStreamId id)
        {
            id = Min;
            if (string.IsNullOrEmpty(text)) return false;
            if (text == "-") { id = Min; return true; }
            if (text == "+") { id = Max; return true; }
            // Splits at the first dash, so "-5" fails because its ms part is empty, and "1-2-3"
            // fails because "2-3" is not a number.
            int dash = text.IndexOf('-');
            if (dash < 0)
            {
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)) return false;
                id = new RespStreamId(ms, missingSeq);
                return true;
            }
            if (!long.TryParse(text.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hi)) return false;
            var tail = text.Substring(dash + 1);
            // For example, "42-*" with missingSeq 0 gives 42-0.
            if (tail == "*") { id = new RespStreamId(hi, missingSeq); return true; }
            if (!long.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lo)) return false;
            id = new RespStreamId(hi, lo);
            return true;
        }

        /// <summary>
        /// The smallest id above this one: 7-3 becomes 7-4, and a Seq already at long.MaxValue
        /// carries over to (Ms+1)-0. After uses it as an exclusive lower bound, and Append uses it
        /// to step past the last id.
        /// </summary>
        public RespStreamId Next() => Seq == long.MaxValue ? new RespStreamId(Ms + 1, 0) : new RespStreamId(Ms, Seq + 1);
        /// <summary>
        /// The largest id below this one: 7-4 becomes 7-3 and 7-0 becomes 6-(long.MaxValue), while
        /// Min stays Min instead of going negative.
        /// </summary>
        public RespStreamId Previous() => Seq > 0 ? new RespStreamId(Ms, Seq - 1) : (Ms <= 0 ? Min : new RespStreamId(Ms - 1, long.MaxValue));
    }

    /// <summary>
    /// Binary encoding of one stream entry: the id (ms, seq), the field count,
    /// then each field name and value as length-prefixed bytes. The whole entry
    /// is stored as one opaque element of the backing list.
    /// </summary>
    internal sealed class RespStreamEntry
    {
        public RespStreamId Id;
        public List<KeyValuePair<byte[], byte[]>> Fields = new List<KeyValuePair<byte[], byte[]>>();

        /// <summary>
        /// The layout is 8-byte ms, 8-byte seq and 4-byte field count, then for each field a 4-byte
        /// length and the name bytes followed by a 4-byte length and the value bytes, all
        /// little-endian.
        /// </summary>
        public byte[] Encode()
        {
            // The fixed header is 20 bytes. One field "a" with value "bc" adds 4+1+4+2, giving 31
            // bytes in all, and a null name or value counts as length 0.
            int len = 8 + 8 + 4;
            foreach (var f in Fields)
                len += 4 + (f.Key?.Length ?? 0) + 4 + (f.Value?.Length ?? 0);
            var buffer = new byte[len];
            int offset = 0;
            WriteLong(buffer, ref offset, Id.Ms);
            WriteLong(buffer, ref offset, Id.Seq);
            WriteInt(buffer, ref offset, Fields.Count);
            foreach (var f in Fields)
            {
                WriteBytes(buffer, ref offset, f.Key);
                WriteBytes(buffer, ref offset, f.Value);
            }
            return buffer;
        }

        /// <summary>
        /// A null name or value written by Encode comes back as an empty array, not null.
        /// </summary>
        public static RespStreamEntry Decode(byte[] buffer)
        {
            // null on a missing or malformed buffer.
            if (buffer == null || buffer.Length < 8 + 8 + 4) return null;
            try
            {
                int offset = 0;
                var entry = new RespStreamEntry();
                long ms = ReadLong(buffer, ref offset);
                long seq = ReadLong(buffer, ref offset);
                entry.Id = new RespStreamId(ms, seq);
                int n = ReadInt(buffer, ref offset);
                // A negative count, or one above 1<<20 (1,048,576), is treated as corrupt rather
                // than used to loop.
                if (n < 0 || n > 1 << 20) return null;
                for (int i = 0; i < n; i++)
                {
                    var name = ReadBytes(buffer, ref offset);
                    var value = ReadBytes(buffer, ref offset);
                    // ReadBytes returns null when a length runs past the buffer end, so a
                    // truncated entry is rejected as a whole instead of being returned partly
                    // filled.
                    if (name == null || value == null) return null;
                    entry.Fields.Add(new KeyValuePair<byte[], byte[]>(name, value));
                }
                return entry;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the least significant byte first; ReadLong reverses this.
        /// </summary>
        private static void WriteLong(byte[] buffer, ref int offset, long value)
        {
            for (int i = 0; i < 8; i++) buffer[offset + i] = (byte)(value >> (8 * i));
            offset += 8;
        }
        private static long ReadLong(byte[] buffer, ref int offset)
        {
            long value = 0;
            // The byte is widened to long before shifting, so shifts of 32 and more reach the
            // upper half instead of wrapping as an int shift would.
            for (int i = 0; i < 8; i++) value |= ((long)buffer[offset + i]) << (8 * i);
            offset += 8;
            return value;
        }
        private static void WriteInt(byte[] buffer, ref int offset, int value)
        {
            for (int i = 0; i < 4; i++) buffer[offset + i] = (byte)(value >> (8 * i));
            offset += 4;
        }
        private static int ReadInt(byte[] buffer, ref int offset)
        {
            int value = 0;
            // The fourth byte lands in the sign bit, so a length whose top byte is 0x80 or more
            // reads as negative, which Decode and ReadBytes both reject.
            for (int i = 0; i < 4; i++) value |= buffer[offset + i] << (8 * i);
            offset += 4;
            return value;
        }
        private static void WriteBytes(byte[] buffer, ref int offset, byte[] value)
        {
            int n = value?.Length ?? 0;
            WriteInt(buffer, ref offset, n);
            // A zero length skips the copy, which keeps a null value from ever being read.
            if (n > 0) Buffer.BlockCopy(value, 0, buffer, offset, n);
            offset += n;
        }
        private static byte[] ReadBytes(byte[] buffer, ref int offset)
        {
            // ReadInt does no bounds check of its own, so this check turns a short buffer into
            // null instead of an index exception.
            if (offset + 4 > buffer.Length) return null;
            int n = ReadInt(buffer, ref offset);
            // The declared length must fit in the bytes that remain; for example, with 10 bytes
            // left, a length of 11 yields null.
            if (n < 0 || offset + n > buffer.Length) return null;
            var value = new byte[n];
            if (n > 0) Buffer.BlockCopy(buffer, offset, value, 0, n);
            offset += n;
            return value;
        }
    }

    /// <summary>
    /// Stream commands (XADD, XRANGE, XREAD, XDEL, XTRIM and the consumer-group
    /// commands) over distributed data types: the entry log is a list, with a
    /// companion sequence counter and a companion metadata dictionary.
    /// </summary>
    internal sealed class RespStreamStore
    {
        private const string Module = "RespStreamStore";
        /// <summary>
        /// The metadata field holding the highest id ever assigned, kept as "ms-seq" text.
        /// </summary>
        private const string FieldLastId = "lastid";
        /// <summary>
        /// Prefix of a group's cursor field, so group "g1" is stored under "g:g1"; it does not
        /// clash with the "p:", "c:" or "lastid" fields.
        /// </summary>
        private const string GroupPrefix = "g:";

        /// <summary>
        /// Every list, counter and dictionary operation of the store goes through this gateway.
        /// </summary>
        private readonly RespDataTypeGateway _dt;

        public RespStreamStore(RespDataTypeGateway dataTypes)
        {
            _dt = dataTypes;
        }

        /// <summary>
        /// Companion backing keys carry the user key's {tag}, so a key and its
        /// companions share one hash tag.
        /// </summary>
        private static string Companion(string key, string suffix)
            => "{" + HashTagOf(key) + "}:xs:" + suffix + ":" + key;

        /// <summary>
        /// Returns the text between the first '{' and the next '}'. For example, "user{42}:s" gives
        /// "42", so its companions become "{42}:xs:seq:user{42}:s" and "{42}:xs:meta:user{42}:s".
        /// </summary>
        private static string HashTagOf(string key)
        {
            // A null key gives an empty tag and an empty key stays empty, so Companion never
            // concatenates null.
            if (string.IsNullOrEmpty(key)) return key ?? string.Empty;
            int open = key.IndexOf('{');
            if (open < 0) return key;
            int close = key.IndexOf('}', open + 1);
            // With no closing brace or an empty "{}", the whole key is the tag; "orders" gives
            // "{orders}:xs:meta:orders".
            if (close < 0 || close == open + 1) return key; // empty tag: whole key
            return key.Substring(open + 1, close - (open + 1));
        }

        /// <summary>
        /// The counter companion that Append increments for automatically assigned sequence
        /// numbers.
        /// </summary>
        private static string SeqKey(string key) => Companion(key, "seq");
        /// <summary>
        /// The dictionary companion that holds the last id, group cursors, pending entries and
        /// consumer seen stamps.
        /// </summary>
        private static string MetaKey(string key) => Companion(key, "meta");

        /// <summary>All three backing keys of a user key.</summary>
        internal static string[] BackingKeys(string key) => new[] { key, SeqKey(key), MetaKey(key) };

        /// <summary>
        /// Only MetaSet creates the metadata dictionary, so a list made by EnsureStream alone, with
        /// nothing yet written to its metadata, is not reported as a stream here.
        /// </summary>
        public bool IsStream(string key)
        {
            bool wrongType;
            return _dt.Exists(MetaKey(key), DistributedDataType.Dictionary, out wrongType); // companion presence = stream
        }

        /// <summary>
        /// Whether the entry log of the key exists as a list.
        /// </summary>
        public bool Exists(string key, out bool wrongType)
        {
            // Checks only the entry log; wrongType reports a key of another kind.
            return _dt.Exists(key, DistributedDataType.List, out wrongType);
        }

        /// <summary>
        /// Counts list elements, including any that do not decode as entries.
        /// </summary>
        public int Length(string key) => _dt.Count(key, DistributedDataType.List);

        /// <summary>
        /// DEL for a stream key: drop the entry log and both companions.
        /// </summary>
        public void Delete(string key)
        {
            // The three deletes are independent, so removing the log alone would leave the last id
            // and groups behind for a later XADD to reuse.
            _dt.DeleteKey(key);
            _dt.DeleteKey(SeqKey(key));
            _dt.DeleteKey(MetaKey(key));
        }

        // ---- XADD ----
        //
        public bool Append(string key, RespStreamId? explicitId, List<KeyValuePair<byte[], byte[]>> fields,
            out RespStreamId assigned, out string error)
        {
            // On failure, assigned is left at Min and error holds the RESP error text to return.
            assigned = RespStreamId.Min;
            error = null;

            // XADD onto a key of another type is an error.
            if (!_dt.Ensure(key, DistributedDataType.List))
            {
                // Ensure has just failed for this key, so it is treated as holding another type.
                error = "WRONGTYPE Operation against a key holding the wrong kind of value";
                return false;
            }
            // The highest id known so far: the stored last id, or otherwise the highest id
            // present, or Min for a new stream.
            var last = LastId(key);
            if (explicitId.HasValue)
            {
                // An explicit id must be strictly above the last id. With last 5-3, an explicit
                // 5-3 is rejected and 5-4 is accepted.
                if (explicitId.Value.CompareTo(last) <= 0)
                {
                    error = "ERR The ID specified in XADD is equal or smaller than the target stream top item";
                    return false;
                }
                assigned = explicitId.Value;
            }
            else
            {
                // Clamping now up to last.Ms keeps a clock that has gone backwards from producing
                // a smaller millisecond part.
                long now = NowMs();
                if (now < last.Ms) now = last.Ms;
                string seqKey = SeqKey(key);
                if (!_dt.Ensure(seqKey, DistributedDataType.Counter))
                {
                    error = "ERR could not create the stream sequence counter";
                    return false;
                }
                // The counter grows across all appends, so seq does not restart at each new
                // millisecond. For example, with the counter at 4 and now at 100, the candidate id
                // is 100-5.
                long seq = _dt.CounterAdd(seqKey, 1);
                assigned = new RespStreamId(now, seq);
                // The candidate can still fall at or below the last id, for example 100-5 after an
                // explicit 100-9; in that case it becomes last.Next(), here 100-10.
                if (assigned.CompareTo(last) <= 0) assigned = last.Next();
            }
            var entry = new RespStreamEntry { Id = assigned, Fields = fields };
            // Only the encoded bytes are stored; the id inside them is the one readers sort and
            // filter by.
            _dt.ListPush(key, new List<byte[]> { entry.Encode() }, false);
            // The last id is written after the push and is not lowered by XDEL or XTRIM, so later
            // ids always stay above every id already handed out.
            SetLastId(key, assigned);
            return true;
        }

        // ---- XRANGE / XREVRANGE / XREAD ----

        /// <summary>Every decodable entry, sorted by id.</summary>
        public List<RespStreamEntry> All(string key)
        {
            // An empty or absent log gives an empty list instead of calling ListRange.
            var list = new List<RespStreamEntry>();
            int n = Length(key);
            if (n == 0) return list;
            // Fetches the whole log at once; elements that fail to decode are dropped from the
            // result.
            var parts = _dt.ListRange(key, 0, n);
            if (parts == null) return list;
            foreach (var p in parts)
            {
                var entry = RespStreamEntry.Decode(RespValueCodec.FromRaw(p));
                if (entry != null) list.Add(entry);
            }
            // Sorting means callers get id order even if list order and id order differ.
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            return list;
        }

        /// <summary>All entries with from &lt;= id &lt;= to in id order, at most count
        /// (count &lt;= 0 = unbounded).</summary>
        public List<RespStreamEntry> Range(string key, RespStreamId from, RespStreamId to, int count)
        {
            var res = new List<RespStreamEntry>();
            foreach (var e in All(key))
            {
                // Input is sorted, so ids below from are skipped and the first id above to ends
                // the scan.
                if (e.Id.CompareTo(from) < 0) continue;
                if (e.Id.CompareTo(to) > 0) break;
                res.Add(e);
                // For example, from 2-0, to Max and count 2 over ids 1-0, 2-0, 3-0 and 4-0 gives
                // 2-0 and 3-0.
                if (count > 0 && res.Count >= count) break;
            }
            return res;
        }

        /// <summary>XREAD's read: entries STRICTLY after given id (after+1), up
        /// to count. Past-end -> empty.</summary>
        public List<RespStreamEntry> After(string key, RespStreamId after, int count)
            => Range(key, after.Next(), RespStreamId.Max, count);

        // ---- XDEL / XTRIM ----

        public int DeleteEntries(string key, List<RespStreamId> ids)
        {
            // Ids are matched by their text form, so a repeated id in the request counts once,
            // while every stored element carrying that id is removed.
            var want = new HashSet<string>();
            foreach (var id in ids) want.Add(id.ToString());
            // List order is needed here because removal goes by list index, not by id.
            var all = ReadInListOrder(key);
            int removed = 0;
            for (int i = all.Count - 1; i >= 0; i--) // descending: earlier indexes stay valid
            {
                var entry = all[i];
                if (entry != null && want.Contains(entry.Id.ToString()))
                {
                    // The count covers only elements actually removed; requested ids that are not
                    // present add nothing.
                    _dt.ListRemoveAt(key, i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>XTRIM by id: drop every entry with id &lt; minId (head-only;
        /// minId beyond the end just drops everything).</summary>
        public int TrimByMinId(string key, RespStreamId minId)
        {
            // Indexes are collected in ascending order and then removed from the end. For example,
            // ids 1-0, 2-0 and 3-0 with minId 2-0 remove only 1-0, and elements that do not decode
            // are never removed.
            var all = ReadInListOrder(key);
            var drop = new List<int>();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].Id.CompareTo(minId) < 0) drop.Add(i);
            for (int k = drop.Count - 1; k >= 0; k--)
                _dt.ListRemoveAt(key, drop[k]);
            return drop.Count;
        }

        /// <summary>Create the entry log of an empty stream if absent.</summary>
        public bool EnsureStream(string key)
        {
            // Creates only the list; the metadata companion is not touched.
            return _dt.Ensure(key, DistributedDataType.List);
        }

        /// <summary>XTRIM MAXLEN: keep at most maxLen entries, dropping the lowest ids;
        /// a negative maxLen drops nothing.</summary>
        public int Trim(string key, int maxLen)
        {
            // A maxLen of 0 drops every decodable entry.
            if (maxLen < 0) return 0;
            var all = ReadInListOrder(key);
            // Excess counts every list element, but only decodable ones are dropped. For example,
            // 5 elements with one undecodable and maxLen 2 give excess 3, and the three lowest of
            // the four decodable ones are removed.
            int excess = all.Count - maxLen;
            if (excess <= 0) return 0;
            // ID order = lowest first: mark those indexes, then delete high-to-low.
            var order = new List<KeyValuePair<int, RespStreamEntry>>();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) order.Add(new KeyValuePair<int, RespStreamEntry>(i, all[i]));
            // Each entry keeps its list index while being sorted by id, so the lowest ids can be
            // mapped back to positions.
            order.Sort((a, b) => a.Value.Id.CompareTo(b.Value.Id));
            var drop = new List<int>();
            for (int i = 0; i < excess && i < order.Count; i++)
                drop.Add(order[i].Key);
            // Puts the chosen indexes back in ascending order so that the reverse loop deletes the
            // highest index first and the indexes still waiting stay valid.
            drop.Sort();
            for (int k = drop.Count - 1; k >= 0; k--)
                _dt.ListRemoveAt(key, drop[k]);
            return drop.Count;
        }

        // ---- helpers ----

        /// <summary>Entries in list-storage order; an element that does not
        /// decode is kept as null so indexes match the list.</summary>
        private List<RespStreamEntry> ReadInListOrder(string key)
        {
            // Unlike All, this does not sort and keeps null placeholders, which the index-based
            // removals need.
            var list = new List<RespStreamEntry>();
            int n = Length(key);
            if (n == 0) return list;
            var parts = _dt.ListRange(key, 0, n);
            if (parts == null) return list;
            foreach (var p in parts)
                list.Add(RespStreamEntry.Decode(RespValueCodec.FromRaw(p)));
            return list;
        }

        // ---- meta hash ----

        public RespStreamId LastId(string key)
        {
            // Stored text without a sequence part parses with Seq 0.
            var storedId = MetaGet(key, FieldLastId);
            if (storedId != null && RespStreamId.TryParse(storedId, 0, out var id)) return id;
            // No stored last id: the highest id present.
            var all = All(key);
            return all.Count == 0 ? RespStreamId.Min : all[all.Count - 1].Id;
        }

        /// <summary>
        /// Overwrites the stored value unconditionally; Append only calls it with an id above the
        /// previous one.
        /// </summary>
        public void SetLastId(string key, RespStreamId id) => MetaSet(key, FieldLastId, id.ToString());

        // ---- consumer groups ----

        public bool GroupExists(string key, string group) => MetaGet(key, GroupPrefix + group) != null;

        /// <summary>
        /// Overwrites any cursor already stored for the same group name.
        /// </summary>
        public void GroupCreate(string key, string group, RespStreamId startAfter)
            => MetaSet(key, GroupPrefix + group, startAfter.ToString());

        /// <summary>
        /// Removes only the cursor field; the group's "p:" and "c:" fields remain in the
        /// dictionary.
        /// </summary>
        public bool GroupDestroy(string key, string group)
        {
            string field = GroupPrefix + group;
            if (MetaGet(key, field) == null) return false;
            _dt.HashRemove(MetaKey(key), new List<string> { field });
            return true;
        }

        /// <summary>The group's delivery cursor: the id it has been served
        /// through. Unparseable/absent = Min.</summary>
        public RespStreamId GroupCursor(string key, string group)
        {
            // Cursor text without a sequence part parses with Seq 0.
            var storedCursor = MetaGet(key, GroupPrefix + group);
            return (storedCursor != null && RespStreamId.TryParse(storedCursor, 0, out var id)) ? id : RespStreamId.Min;
        }

        /// <summary>
        /// The cursor is stored as plain id text under the same field that GroupExists checks.
        /// </summary>
        public void SetGroupCursor(string key, string group, RespStreamId id)
            => MetaSet(key, GroupPrefix + group, id.ToString());

        // ---- pending entries (delivered-but-not-acked) ----

        public void AddPending(string key, string group, RespStreamId id, string consumer)
            => MetaSet(key, PendingField(group, id), consumer + "|" + NowMs().ToString(CultureInfo.InvariantCulture));

        /// <summary>XACK: remove the entry from the PEL; returns whether it
        /// was pending.</summary>
        public bool AckPending(string key, string group, RespStreamId id)
        {
            // Returns false for an id that is not pending, including one already acked, so acking
            // twice counts once.
            string field = PendingField(group, id);
            if (MetaGet(key, field) == null) return false;
            _dt.HashRemove(MetaKey(key), new List<string> { field });
            return true;
        }

        /// <summary>The group's whole PEL, decoded and sorted by id (a value
        /// without a delivery stamp reads as the consumer name alone).</summary>
        public List<RespPendingEntry> Pending(string key, string group)
        {
            // Returns an empty list when the metadata dictionary does not exist.
            var list = new List<RespPendingEntry>();
            bool wrongType;
            if (!_dt.Exists(MetaKey(key), DistributedDataType.Dictionary, out wrongType)) return list;
            string prefix = PendingPrefix(group);
            foreach (var pair in _dt.AllPairs(MetaKey(key)))
            {
                // The prefix ends in ':', so group "a" reads only "p:a:…" fields. A field of group
                // "a:b" also starts with "p:a:", but its suffix "b:1-0" fails to parse and is
                // skipped.
                if (pair.Key == null || !pair.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!RespStreamId.TryParse(pair.Key.Substring(prefix.Length), 0, out var id)) continue;
                string consumer = string.Empty;
                long ms = 0;
                var raw = RespValueCodec.FromRaw(pair.Value);
                if (raw != null)
                {
                    // The stored value has the form "consumer|deliveredMs".
                    string value = Encoding.UTF8.GetString(raw);
                    int bar = value.IndexOf('|');
                    if (bar >= 0)
                    {
                        consumer = value.Substring(0, bar);
                        // A stamp that does not parse leaves DeliveredMs at 0.
                        long.TryParse(value.Substring(bar + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms);
                    }
                    else consumer = value;
                }
                list.Add(new RespPendingEntry { Id = id, Consumer = consumer, DeliveredMs = ms });
            }
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            return list;
        }

        /// <summary>XCLAIM: re-point the listed pending ids at the claiming
        /// consumer, restamping their delivery time. Ids not pending are
        /// ignored; entries idle for less than minIdleMs (when positive) stay
        /// with their owner.</summary>
        public List<RespStreamId> Claim(string key, string group, string consumer,
            List<RespStreamId> ids, long minIdleMs)
        {
            // Only ids that are currently pending are examined, so requested ids with no pending
            // entry are left out of the result.
            var claimed = new List<RespStreamId>();
            long now = NowMs();
            foreach (var p in Pending(key, group))
            {
                bool requested = false;
                foreach (var id in ids)
                {
                    // A linear scan of the requested ids for each pending entry.
                    if (id.CompareTo(p.Id) == 0) { requested = true; break; }
                }
                if (!requested) continue;
                // Idle time is now minus the delivery stamp. For example, delivered at 1000 and
                // checked at 1500 gives 500, so with minIdleMs 800 the entry stays with its owner.
                if (minIdleMs > 0 && (now - p.DeliveredMs) < minIdleMs) continue;
                // Rewrites the same field with the new owner and a fresh stamp, which moves
                // ownership and resets the idle time.
                AddPending(key, group, p.Id, consumer);
                claimed.Add(p.Id);
            }
            return claimed;
        }

        /// <summary>
        /// For example, group "g1" and id 5-2 give the field "p:g1:5-2".
        /// </summary>
        private static string PendingPrefix(string group) => "p:" + group + ":";
        private static string ConsumerPrefix(string group) => "c:" + group + ":"; // seen-time; distinct prefix from pending
        private static string ConsumerField(string group, string consumer) => ConsumerPrefix(group) + consumer; // value = last-seen unix-ms

        /// <summary>XGROUP CREATECONSUMER: register a known consumer with a clean last-seen stamp;
        /// false when the consumer already exists.</summary>
        public bool ConsumerCreate(string key, string group, string consumer)
        {
            // An existing seen field means the consumer is already known, so nothing is written.
            string field = ConsumerField(group, consumer);
            if (MetaGet(key, field) != null) return false;
            MetaSet(key, field, Now().ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>Stamp the consumer's last-seen time; an empty name is ignored.</summary>
        public void ConsumerSeen(string key, string group, string consumer)
        {
            // Writes the seen stamp even if the consumer was never created, which registers it
            // implicitly.
            if (string.IsNullOrEmpty(consumer)) return;
            MetaSet(key, ConsumerField(group, consumer), Now().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>XGROUP DELCONSUMER: remove the consumer's seen-time field and
        /// every pending entry it owns; returns the number of pending entries released.</summary>
        public long ConsumerDelete(string key, string group, string consumer)
        {
            // Returns 0 when the metadata dictionary does not exist.
            bool wrongType;
            if (!_dt.Exists(MetaKey(key), DistributedDataType.Dictionary, out wrongType)) return 0;
            string prefix = PendingPrefix(group);
            var doomed = new List<string>();
            // The seen field is always in the removal list, even when it does not exist.
            doomed.Add(ConsumerField(group, consumer));
            long released = 0;
            foreach (var pair in _dt.AllPairs(MetaKey(key)))
            {
                if (pair.Key == null || !pair.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var raw = RespValueCodec.FromRaw(pair.Value);
                if (raw == null) continue;
                string value = Encoding.UTF8.GetString(raw);
                int bar = value.IndexOf('|');
                string owner = bar >= 0 ? value.Substring(0, bar) : value;
                // Owners are compared ordinally, so a consumer named "Bob" does not release
                // entries owned by "bob".
                if (!string.Equals(owner, consumer, StringComparison.Ordinal)) continue;
                doomed.Add(pair.Key);
                released++;
            }
            // All matched fields are removed in one call after the scan finishes, not while the
            // pairs are being enumerated.
            _dt.HashRemove(MetaKey(key), doomed);
            return released;
        }

        /// <summary>XINFO CONSUMERS: every consumer of the group, known from its
        /// seen-time field or from owning pending entries, with its pending count
        /// and idle time, sorted by name.</summary>
        public List<RespConsumerInfo> Consumers(string key, string group)
        {
            // Returns an empty list when the metadata dictionary does not exist.
            var list = new List<RespConsumerInfo>();
            bool wrongType;
            if (!_dt.Exists(MetaKey(key), DistributedDataType.Dictionary, out wrongType)) return list;
            string consumerPrefix = ConsumerPrefix(group);
            string pendingPrefix = PendingPrefix(group);
            var seen = new Dictionary<string, long>(StringComparer.Ordinal);
            var pendingCounts = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var pair in _dt.AllPairs(MetaKey(key)))
            {
                if (pair.Key == null) continue;
                var raw = RespValueCodec.FromRaw(pair.Value);
                string value = raw == null ? string.Empty : Encoding.UTF8.GetString(raw);
                if (pair.Key.StartsWith(consumerPrefix, StringComparison.Ordinal))
                {
                    // A stamp that does not parse reads as 0, which reports as an idle time of 0.
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stamp);
                    seen[pair.Key.Substring(consumerPrefix.Length)] = stamp;
                }
                else if (pair.Key.StartsWith(pendingPrefix, StringComparison.Ordinal))
                {
                    int bar = value.IndexOf('|');
                    string owner = bar >= 0 ? value.Substring(0, bar) : value;
                    // Pending entries without an owner name are not counted against any consumer.
                    if (string.IsNullOrEmpty(owner)) continue;
                    pendingCounts.TryGetValue(owner, out var count);
                    pendingCounts[owner] = count + 1;
                    // A consumer known only from its pending entries gets stamp 0, which reports
                    // as an idle time of 0.
                    if (!seen.ContainsKey(owner)) seen[owner] = 0;
                }
            }
            // Idle time is clamped at 0 so a stamp ahead of this clock does not go negative. For
            // example, stamp 4000 and now 9000 give 5000.
            long now = Now();
            foreach (var c in seen)
            {
                pendingCounts.TryGetValue(c.Key, out var pending);
                list.Add(new RespConsumerInfo
                {
                    Name = c.Key,
                    Pending = pending,
                    IdleMilliseconds = c.Value == 0 ? 0 : Math.Max(0, now - c.Value)
                });
            }
            list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return list;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, computed the same way as NowMs.
        /// </summary>
        private static long Now() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        /// <summary>The consumer-group names from the metadata companion's
        /// group fields, in any order.</summary>
        public List<string> Groups(string key)
        {
            // Returns an empty list when the metadata dictionary does not exist.
            var list = new List<string>();
            bool wrongType;
            if (!_dt.Exists(MetaKey(key), DistributedDataType.Dictionary, out wrongType))
            {
                return list;
            }
            foreach (var pair in _dt.AllPairs(MetaKey(key)))
            {
                if (pair.Key != null && pair.Key.StartsWith(GroupPrefix, StringComparison.Ordinal))
                    list.Add(pair.Key.Substring(GroupPrefix.Length));
            }
            return list;
        }

        /// <summary>
        /// Returns null when the dictionary, the field or the value is absent. Errors are logged
        /// and also return null, so callers cannot tell a failure from an absent field.
        /// </summary>
        private string MetaGet(string key, string field)
        {
            try
            {
                string metaKey = MetaKey(key);
                bool wrongType;
                if (!_dt.Exists(metaKey, DistributedDataType.Dictionary, out wrongType))
                {
                    return null;
                }
                if (!_dt.HashContains(metaKey, field))
                {
                    return null;
                }
                // Only the first returned value is used, since exactly one field was asked for.
                var vals = _dt.HashGet(metaKey, new List<string> { field });
                if (vals == null) return null;
                foreach (var v in vals)
                {
                    var raw = RespValueCodec.FromRaw(v);
                    return raw == null ? null : Encoding.UTF8.GetString(raw);
                }
                return null;
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespStreamStore.MetaGet", key + "/" + field + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the dictionary if needed and writes one UTF-8 field. If Ensure fails, it returns
        /// without writing, and errors are logged and swallowed, so callers get no sign that the
        /// write failed.
        /// </summary>
        private void MetaSet(string key, string field, string value)
        {
            try
            {
                string metaKey = MetaKey(key);
                if (!_dt.Ensure(metaKey, DistributedDataType.Dictionary)) return;
                var fields = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                fields[field] = Encoding.UTF8.GetBytes(value);
                _dt.HashSet(metaKey, fields);
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespStreamStore.MetaSet", key + "/" + field + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Used for automatic ids and pending delivery stamps.
        /// </summary>
        private static long NowMs() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

        /// <summary>
        /// For example, group "g1" and id 5-2 give "p:g1:5-2", so each group/id pair has exactly
        /// one pending field.
        /// </summary>
        private static string PendingField(string group, RespStreamId id) => PendingPrefix(group) + id.ToString();
    }

    /// <summary>
    /// One PEL entry: an id, the consumer that owns it, and its delivery
    /// stamp (unix ms).
    /// </summary>
    internal sealed class RespPendingEntry
    {
        /// <summary>
        /// Parsed from the pending field's suffix.
        /// </summary>
        public RespStreamId Id;
        /// <summary>
        /// The text before '|', or the whole value when there is no '|'.
        /// </summary>
        public string Consumer;
        /// <summary>
        /// 0 when the stored value has no stamp or the stamp does not parse.
        /// </summary>
        public long DeliveredMs;
    }

    /// <summary>One XINFO CONSUMERS row: name + pending (PEL) size + idle time
    /// since its last-seen stamp (ms).</summary>
    internal sealed class RespConsumerInfo
    {
        /// <summary>
        /// Taken from the "c:" field suffix or from a pending owner name.
        /// </summary>
        public string Name;
        /// <summary>
        /// Counts the group's pending entries whose owner text equals this name.
        /// </summary>
        public long Pending;
        public long IdleMilliseconds; // 0 = unknown (no seen stamp)
    }
}
