using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.SocketServer.Resp.Protocol;
using Alachisoft.NCache.SocketServer.Resp.Streams;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Unit: database keyspace plumbing. COPY and RENAME move a value under a new name,
    /// OBJECT inspects how a value is stored, and SORT reorders a list or set.
    /// </summary>
    /// <remarks>
    /// COPY and RENAME are composed from each type's own read and write rather than from
    /// GET and SET; RENAME copies and then deletes the source. The expiry travels with the
    /// value in both. OBJECT ENCODING is reconstructed from Redis's own thresholds.
    /// REFCOUNT is a constant; FREQ and IDLETIME answer as Redis does without an LFU/LRU
    /// policy. SORT is bounded and fails loudly above its element limit.
    /// </remarks>
    internal static class RespKeyspaceExtras
    {
        private const int SortMaxElements = 100000;
        // Redis's own encoding thresholds.
        private const int ListpackMaxEntries = 128;
        private const int HashListpackMaxEntries = 512;
        private const int ListpackMaxValue = 64;
        private const int IntsetMaxEntries = 512;
        private const int ListListpackMaxBytes = 8192;
        private const int EmbstrMaxLength = 44;

        /// <summary>
        /// COPY source destination [DB destination-db] [REPLACE]. Returns 1 when the
        /// destination was written, 0 when the source is absent or the destination exists
        /// without REPLACE. The value and its TTL are copied.
        /// Database selection is session state absent from this build: DB 0 and the
        /// current database are the same thing; any other database fails loudly.
        /// </summary>
        public static RespCommandOutcome Copy(RespRequest request, RespWriter writer,
                                              RespCacheGateway gateway,
                                              RespDataTypeGateway dt, RespStreamStore streams)
        {
            if (request.ArgCount < 2)
            {
                return WrongArgs(writer, "copy");
            }

            string source = Text(request.GetArg(0));
            string destination = Text(request.GetArg(1));
            bool replace = false;

            for (int index = 2; index < request.ArgCount; index++)
            {
                if (request.ArgEquals(index, "REPLACE"))
                {
                    replace = true;
                }
                else if (request.ArgEquals(index, "DB") && index + 1 < request.ArgCount)
                {
                    long database;
                    if (!TryLong(request.GetArg(++index), out database))
                    {
                        return SyntaxError(writer);
                    }

                    if (database != 0)
                    {
                        // This build has a single database and no session to select another at.
                        writer.WriteError("ERR DB index is out of range");
                        return RespCommandOutcome.Continue;
                    }
                }
                else
                {
                    return SyntaxError(writer);
                }
            }

            // Self-copy is an error before anything else, including when REPLACE is given.
            if (string.Equals(source, destination, StringComparison.Ordinal))
            {
                writer.WriteError("ERR source and destination objects are the same");
                return RespCommandOutcome.Continue;
            }

            // -2: the key has no TTL entry at all.
            if (!gateway.Contains(source) && dt.GetTtlMilliseconds(source) == -2)
            {
                // Stale holders may remain behind a gone container, so existence is decided
                // by the forgiving read.
                if (gateway.GetEntryType(source) == null)
                {
                    writer.WriteInteger(0);
                    return RespCommandOutcome.Continue;
                }
            }

            // Existence is decided again here, and this read gives the type Transfer copies by.
            EntryType? source_type = gateway.GetEntryType(source);
            if (source_type == null)
            {
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            // Without REPLACE, an existing destination of any type gives 0 and nothing is written.
            if (gateway.GetEntryType(destination) != null && !replace)
            {
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            // When Transfer fails the error is already written, so no integer follows it.
            if (!Transfer(source, destination, source_type.Value, gateway, dt, streams, replace, writer))
            {
                return RespCommandOutcome.Continue;
            }

            writer.WriteInteger(1);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// RENAME source destination / RENAMENX source destination. Copies the value
        /// together with its TTL, then deletes the source. RENAMENX returns 1 only when
        /// the destination was absent and returns 0 — changing nothing — when it exists.
        /// </summary>
        public static RespCommandOutcome Rename(RespRequest request, RespWriter writer,
                                                RespCacheGateway gateway,
                                                RespDataTypeGateway dt, RespStreamStore streams,
                                                bool onlyIfAbsent)
        {
            if (request.ArgCount != 2)
            {
                return WrongArgs(writer, onlyIfAbsent ? "renamenx" : "rename");
            }

            string source = Text(request.GetArg(0));
            string destination = Text(request.GetArg(1));

            // A missing source errors before the self-rename check, so renaming a missing key onto
            // itself still reports no such key.
            EntryType? source_type = gateway.GetEntryType(source);
            if (source_type == null)
            {
                writer.WriteError("ERR no such key");
                return RespCommandOutcome.Continue;
            }

            if (string.Equals(source, destination, StringComparison.Ordinal))
            {
                // Renaming a key onto itself succeeds for RENAME and reports unchanged
                // for RENAMENX (the destination "existed").
                if (onlyIfAbsent)
                {
                    writer.WriteInteger(0);
                }
                else
                {
                    writer.WriteSimpleString("OK");
                }
                return RespCommandOutcome.Continue;
            }

            // This is read only to decide RENAMENX; RENAME overwrites the destination through
            // replace=true in Transfer.
            bool destination_exists = gateway.GetEntryType(destination) != null;
            if (onlyIfAbsent && destination_exists)
            {
                // Nothing changes: RENAMENX onto an existing destination leaves the source intact.
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            // replace=true: whatever lingers at the destination is removed before the copy.
            if (!Transfer(source, destination, source_type.Value, gateway, dt, streams, true, writer))
            {
                return RespCommandOutcome.Continue;
            }

            // The source is deleted only after a successful copy, so a failed copy leaves the
            // source in place.
            Remove(source, source_type.Value, gateway, dt, streams);

            if (onlyIfAbsent)
            {
                writer.WriteInteger(1);
            }
            else
            {
                writer.WriteSimpleString("OK");
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Composes every member's own write at the destination and carries the source's
        /// TTL over. With replace the destination is cleared first, so it ends up holding
        /// the source's contents whatever its own former type was.
        /// For a string the write is the verbatim value.
        /// </summary>
        private static bool Transfer(string source, string destination, EntryType type,
                                     RespCacheGateway gateway, RespDataTypeGateway dt,
                                     RespStreamStore streams,
                                     bool replace, RespWriter writer)
        {
            // The TTL is read before the destination is cleared; -1 or -2 mean no expiry, so none
            // is applied.
            long ttl = dt.GetTtlMilliseconds(source);

            // The source's stream check decides the path; the destination is then cleared member
            // by member using the source member types.
            if (type == EntryType.List && streams != null && streams.IsStream(source))
            {
                // A stream is held across several backing keys; each is copied on its own.
                string[] source_members = RespStreamStore.BackingKeys(source);
                string[] destination_members = RespStreamStore.BackingKeys(destination);
                for (int index = 0; index < source_members.Length; index++)
                {
                    EntryType? member_type = gateway.GetEntryType(source_members[index]);
                    if (member_type == null)
                    {
                        continue;   // This member was never created at the source.
                    }

                    if (replace)
                    {
                        // Streams are not passed here, so each backing key is deleted directly
                        // without another stream check.
                        Remove(destination_members[index], member_type.Value, gateway, dt, null);
                    }

                    if (!CopyOne(source_members[index], destination_members[index], member_type.Value,
                                 gateway, dt, writer))
                    {
                        return false;
                    }
                }

                // The TTL is set on the destination stream's own key, not on each backing key.
                if (ttl >= 0)
                {
                    dt.SetTtlMilliseconds(destination, ttl);
                }
                return true;
            }

            // Clearing the destination first keeps entries of a former container from
            // mixing with the copied ones.
            if (replace)
            {
                // The destination is removed using its own type, so a stream held there loses
                // its backing keys as well.
                Remove(destination, gateway.GetEntryType(destination) ?? type, gateway, dt, streams);
            }

            if (!CopyOne(source, destination, type, gateway, dt, writer))
            {
                return false;
            }

            if (ttl >= 0)
            {
                dt.SetTtlMilliseconds(destination, ttl);
            }
            return true;
        }

        /// <summary>
        /// One key, one write. Returns false when an existing destination refuses its
        /// type (the error has been written).
        /// </summary>
        private static bool CopyOne(string source, string destination, EntryType type,
                                    RespCacheGateway gateway, RespDataTypeGateway dt,
                                    RespWriter writer)
        {
            switch (type)
            {
                case EntryType.CacheItem:
                {
                    byte[] value = gateway.Get(source);
                    // A missing value is written as an empty value rather than being skipped.
                    gateway.Set(destination, value ?? new byte[0], null);
                    return true;
                }

                case EntryType.Counter:
                {
                    long magnitude = dt.CounterGet(source);
                    // When Ensure fails at an existing destination, the error is written and false
                    // is returned before anything is set.
                    if (!dt.Ensure(destination, DistributedDataType.AtomicLong))
                    {
                        return Fail(writer);
                    }
                    dt.CounterSet(destination, magnitude);
                    return true;
                }

                case EntryType.List:
                case EntryType.Queue:
                {
                    // Lists and queues are both copied as a list, in read order.
                    int length = dt.Count(source, DistributedDataType.List);
                    if (!dt.Ensure(destination, DistributedDataType.List))
                    {
                        return Fail(writer);
                    }
                    // An empty source list still leaves an ensured, empty destination list.
                    if (length > 0)
                    {
                        List<byte[]> members = new List<byte[]>(length);
                        // Queue sources are counted and read as List as well.
                        foreach (ExtendedJsonValueBase container in dt.ListRange(source, 0, length))
                        {
                            members.Add(RespValueCodec.FromRaw(container) ?? new byte[0]);
                        }
                        dt.ListPush(destination, members, false);
                    }
                    return true;
                }

                case EntryType.Array:
                {
                    if (!dt.Ensure(destination, DistributedDataType.Set))
                    {
                        return Fail(writer);
                    }
                    List<byte[]> members = new List<byte[]>();
                    foreach (ExtendedJsonValueBase container in dt.All(source, DistributedDataType.Set))
                    {
                        // Set members are decoded with FromTagged, while list and hash values use
                        // FromRaw.
                        members.Add(RespValueCodec.FromTagged(container) ?? new byte[0]);
                    }
                    if (members.Count > 0)
                    {
                        dt.SetAdd(destination, members);
                    }
                    return true;
                }

                case EntryType.Dictionary:
                {
                    if (!dt.Ensure(destination, DistributedDataType.Dictionary))
                    {
                        return Fail(writer);
                    }
                    // Ordinal keys keep field names that differ only by case apart.
                    Dictionary<string, byte[]> fields = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in dt.AllPairs(source))
                    {
                        fields[pair.Key] = RespValueCodec.FromRaw(pair.Value) ?? new byte[0];
                    }
                    if (fields.Count > 0)
                    {
                        dt.HashSet(destination, fields);
                    }
                    return true;
                }

                default:
                    // A type the copy does not model.
                    writer.WriteError("ERR this key's type cannot be copied");
                    return false;
            }
        }

        /// <summary>
        /// Deletes a key; a stream's backing keys are deleted one by one.
        /// Used by COPY REPLACE and RENAME.
        /// </summary>
        private static void Remove(string key, EntryType type,
                                   RespCacheGateway gateway, RespDataTypeGateway dt,
                                   RespStreamStore streams)
        {
            if (type == EntryType.List && streams != null && streams.IsStream(key))
            {
                foreach (string member in RespStreamStore.BackingKeys(key))
                {
                    dt.DeleteKey(member);
                }
                return;
            }

            dt.DeleteKey(key);
        }

        /// <summary>
        /// OBJECT ENCODING / REFCOUNT / FREQ / IDLETIME / HELP. ENCODING is derived from
        /// the type and the value's own shape, mirroring Redis's constants; for a missing
        /// key ENCODING/REFCOUNT/FREQ/IDLETIME answer nil.
        /// </summary>
        public static RespCommandOutcome Object(RespRequest request, RespWriter writer,
                                                RespCacheGateway gateway,
                                                RespDataTypeGateway dt, RespStreamStore streams)
        {
            if (request.ArgCount < 1)
            {
                return WrongArgs(writer, "object");
            }

            if (request.ArgEquals(0, "HELP"))
            {
                // The header gives four entries and exactly four strings follow; these must change
                // together.
                writer.WriteArrayHeader(4);
                writer.WriteSimpleString("OBJECT <subcommand> [<arg> ...]. Subcommands are:");
                writer.WriteSimpleString("ENCODING <key>");
                writer.WriteSimpleString("REFCOUNT <key>");
                writer.WriteSimpleString("FREQ <key> / IDLETIME <key>");
                return RespCommandOutcome.Continue;
            }

            // Every subcommand other than HELP takes exactly one key.
            if (request.ArgCount != 2)
            {
                return WrongArgs(writer, "object");
            }

            string key = Text(request.GetArg(1));
            EntryType? entry_type = gateway.GetEntryType(key);
            // Only the four key subcommands answer nil for a missing key; an unknown subcommand
            // still reaches the error below.
            if (entry_type == null
                && (request.ArgEquals(0, "ENCODING") || request.ArgEquals(0, "REFCOUNT")
                    || request.ArgEquals(0, "FREQ") || request.ArgEquals(0, "IDLETIME")))
            {
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "ENCODING"))
            {
                // entry_type is not null here, because a missing key with ENCODING already
                // returned nil above.
                writer.WriteBulkString(Encoding(entry_type.Value, key, gateway, dt, streams));
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "REFCOUNT"))
            {
                // NCache keeps no per-key reference count; 1 is the honest answer.
                writer.WriteInteger(1);
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "FREQ"))
            {
                // Real Redis errors unless the instance's policy is LFU.
                writer.WriteError("ERR An LFU maxmemory policy is not selected, access frequency not tracked. "
                                  + "Please note that when switching between maxmemory policies at runtime "
                                  + "LFU and LRU data will take some time to adjust.");
                return RespCommandOutcome.Continue;
            }

            if (request.ArgEquals(0, "IDLETIME"))
            {
                writer.WriteError("ERR An LRU maxmemory policy is not selected, idle time not tracked");
                return RespCommandOutcome.Continue;
            }

            writer.WriteError("ERR Unknown subcommand or wrong number of arguments for '"
                              + Text(request.GetArg(0)) + "'. Try OBJECT HELP.");
            return RespCommandOutcome.Continue;
        }

        private static string Encoding(EntryType type, string key,
                                       RespCacheGateway gateway, RespDataTypeGateway dt,
                                       RespStreamStore streams)
        {
            try
            {
                if (type == EntryType.Counter)
                {
                    return "int";
                }

                if (type == EntryType.Array)
                {
                    return SetEncoding(key, dt);
                }

                if (type == EntryType.Dictionary)
                {
                    return HashEncoding(key, dt);
                }

                if (type == EntryType.Queue)
                {
                    return ListEncoding(key, dt, DistributedDataType.Queue);
                }

                if (type == EntryType.List)
                {
                    // A stream is stored as a list under its key.
                    return streams != null && streams.IsStream(key)
                        ? "stream"
                        : ListEncoding(key, dt, DistributedDataType.List);
                }

                // A plain NCache value: reconstruct the encoding the equivalent Redis
                // string gets — int for a canonical 64-bit integer, embstr for short
                // text, raw otherwise.
                return StringEncoding(gateway.Get(key));
            }
            catch (Exception ex)
            {
                RespLog.Detail("RespKeyspaceExtras.Encoding", key + ": " + ex.Message);
                // When reading the value throws, the answer falls back to a plausible encoding
                // instead of an error, and the failure is only logged.
                return type == EntryType.Counter ? "int" : "raw";
            }
        }

        private static string StringEncoding(byte[] value)
        {
            if (value == null)
            {
                return "raw";
            }

            if (IsCanonicalInteger(value))
            {
                return "int";
            }

            return value.Length <= EmbstrMaxLength ? "embstr" : "raw";
        }

        /// <summary>
        /// Redis 8 set encodings: intset when every member is a canonical integer string,
        /// listpack while small, hashtable otherwise.
        /// </summary>
        private static string SetEncoding(string key, RespDataTypeGateway dt)
        {
            int count = dt.Count(key, DistributedDataType.Set);
            // More than 512 members rules out both intset and listpack, so the members are not
            // read.
            if (count > IntsetMaxEntries)
            {
                return "hashtable";
            }

            bool all_integers = true;
            bool small_values = true;
            foreach (ExtendedJsonValueBase container in dt.All(key, DistributedDataType.Set))
            {
                byte[] member = RespValueCodec.FromTagged(container) ?? new byte[0];
                if (all_integers && !IsCanonicalInteger(member))
                {
                    all_integers = false;
                }
                // Any member longer than 64 bytes disqualifies listpack; intset is still decided
                // separately.
                if (member.Length > ListpackMaxValue)
                {
                    small_values = false;
                }
            }

            // Once the count is at most 512, all-integer members give intset even when there are
            // more than 128 of them.
            if (all_integers)
            {
                return "intset";
            }

            return count <= ListpackMaxEntries && small_values ? "listpack" : "hashtable";
        }

        private static string HashEncoding(string key, RespDataTypeGateway dt)
        {
            // More than 512 fields gives hashtable at once; otherwise the first field name or
            // value over 64 bytes decides it.
            if (dt.Count(key, DistributedDataType.Dictionary) > HashListpackMaxEntries)
            {
                return "hashtable";
            }

            foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in dt.AllPairs(key))
            {
                // The field name's length is measured in UTF-8 bytes, not characters.
                if (System.Text.Encoding.UTF8.GetByteCount(pair.Key ?? string.Empty) > ListpackMaxValue)
                {
                    return "hashtable";
                }

                byte[] value = RespValueCodec.FromRaw(pair.Value) ?? new byte[0];
                if (value.Length > ListpackMaxValue)
                {
                    return "hashtable";
                }
            }

            return "listpack";
        }

        /// <summary>
        /// Quicklist nodes seal at 8 kB. Counting every element's listpack framing is
        /// pessimistic: it can fold a list Redis would have split across nodes, but never
        /// the reverse.
        /// </summary>
        private static string ListEncoding(string key, RespDataTypeGateway dt,
                                           DistributedDataType kind)
        {
            // Above this count the list is reported as quicklist without reading a single element.
            if (dt.Count(key, kind) > 4092)
            {
                return "quicklist";
            }

            // The running size starts at 7, the size of an empty listpack, and grows per element
            // until it passes 8192.
            long bytes = 7;   // Listpack header (6) + terminator (1): an empty container's size.
            foreach (ExtendedJsonValueBase container in dt.All(key, kind))
            {
                // Each element costs its bytes plus framing: 2 below 64 bytes, 4 below 4096, else
                // 10. Example: three 10-byte elements give 7 + 3 × 12 = 43 bytes.
                byte[] element = RespValueCodec.FromRaw(container) ?? new byte[0];
                bytes += element.Length + (element.Length < ListpackMaxValue ? 2 : element.Length < 4096 ? 4 : 10);
                // The loop stops at the first element that pushes the size past the limit, so a
                // long list is not read in full.
                if (bytes > ListListpackMaxBytes)
                {
                    return "quicklist";
                }
            }

            return "listpack";
        }

        /// <summary>
        /// Redis's "string holds a canonical long".
        /// </summary>
        private static bool IsCanonicalInteger(byte[] value)
        {
            // Example: "-9223372036854775808" is 20 bytes and passes; any 21-byte value is
            // rejected before parsing.
            if (value.Length == 0 || value.Length > 20)
            {
                // "int" ENCODING requires an int64 value, whose decimal text is at most
                // 20 bytes ("-9223372036854775808"): anything longer is a string.
                return false;
            }

            int start = value[0] == (byte)'-' ? 1 : 0;
            if (start == value.Length)
            {
                return false;
            }

            // A leading zero followed by more digits, as in "007", is rejected; a lone "0" passes.
            if (value[start] == (byte)'0' && value.Length - start > 1)
            {
                return false;
            }

            if (start == 1 && (value.Length == 1 || value[1] == (byte)'0'))
            {
                return false;   // "-0" is not canonical either.
            }

            for (int index = start; index < value.Length; index++)
            {
                if (value[index] < (byte)'0' || value[index] > (byte)'9')
                {
                    return false;
                }
            }

            // The digit checks cannot catch overflow, so the final parse rejects a 19- or 20-digit
            // value beyond the int64 range, such as "9999999999999999999".
            long ignored;
            return long.TryParse(System.Text.Encoding.ASCII.GetString(value), NumberStyles.AllowLeadingSign,
                                 CultureInfo.InvariantCulture, out ignored);
        }

        /// <summary>
        /// SORT key [BY pattern] [LIMIT offset count] [GET pattern [GET pattern ...]]
        /// [ASC|DESC] [ALPHA] [STORE destination]. Reads a list or set.
        /// A BY pattern without '*' (such as "nosort") leaves the collection unsorted,
        /// and "GET #" returns the element itself.
        /// </summary>
        public static RespCommandOutcome Sort(RespRequest request, RespWriter writer,
                                              RespCacheGateway gateway, RespDataTypeGateway dt,
                                              bool readOnly)
        {
            if (request.ArgCount < 1)
            {
                return WrongArgs(writer, readOnly ? "sort_ro" : "sort");
            }

            string key = Text(request.GetArg(0));
            string by = null;
            List<string> patterns = new List<string>();
            bool descending = false;
            bool alpha = false;
            long offset = 0;
            // A count of -1 means no LIMIT; the LIMIT block below runs only for a positive offset
            // or a non-negative count.
            long count = -1;
            string store = null;

            for (int index = 1; index < request.ArgCount; index++)
            {
                if (request.ArgEquals(index, "ASC"))
                {
                    descending = false;
                }
                else if (request.ArgEquals(index, "DESC"))
                {
                    descending = true;
                }
                else if (request.ArgEquals(index, "ALPHA"))
                {
                    alpha = true;
                }
                else if (request.ArgEquals(index, "BY") && index + 1 < request.ArgCount)
                {
                    by = Text(request.GetArg(++index));
                }
                else if (request.ArgEquals(index, "GET") && index + 1 < request.ArgCount)
                {
                    patterns.Add(Text(request.GetArg(++index)));
                }
                else if (request.ArgEquals(index, "STORE") && index + 1 < request.ArgCount)
                {
                    // SORT_RO accepts every other option but answers STORE with a syntax error.
                    if (readOnly)
                    {
                        return SyntaxError(writer);
                    }
                    store = Text(request.GetArg(++index));
                }
                else if (request.ArgEquals(index, "LIMIT") && index + 2 < request.ArgCount)
                {
                    // A non-numeric offset or count gives the integer error, not a syntax error.
                    if (!TryLong(request.GetArg(++index), out offset)
                        || !TryLong(request.GetArg(++index), out count))
                    {
                        return NotAnInteger(writer);
                    }
                }
                else
                {
                    return SyntaxError(writer);
                }
            }

            // Example: BY "nosort" has no '*', so the collection keeps its stored order.
            bool by_static = by != null && by.IndexOf('*') < 0;

            // Cluster mode: any BY/GET key pattern's hash tag must match the source's
            // (real: "BY option of SORT denied in Cluster mode when keys formed by the
            // pattern may be in different slots", same for GET). A STORE destination
            // must match the source's tag or the whole command is CROSSSLOT.
            if (RedisKeyHash.Enabled)
            {
                // A static BY pattern reads no keys, so it is exempt from the tag check.
                if (by != null && !by_static && !SameTag(key, by))
                {
                    writer.WriteError("ERR BY option of SORT denied in Cluster mode when keys formed by the pattern may be in different slots.");
                    return RespCommandOutcome.Continue;
                }

                foreach (string pattern in patterns)
                {
                    // "#" names the element itself, not a key, so it needs no tag.
                    if (pattern != "#" && !SameTag(key, pattern))
                    {
                        writer.WriteError("ERR GET option of SORT denied in Cluster mode when keys formed by the pattern may be in different slots.");
                        return RespCommandOutcome.Continue;
                    }
                }

                if (store != null && !SameTag(key, store))
                {
                    writer.WriteError("CROSSSLOT Keys in request don't hash to the same slot");
                    return RespCommandOutcome.Continue;
                }
            }

            // A missing key sorts as an empty collection rather than an error.
            EntryType? type = gateway.GetEntryType(key);
            List<byte[]> elements = new List<byte[]>();
            if (type != null)
            {
                switch (type.Value)
                {
                    case EntryType.List:
                    case EntryType.Queue:
                    {
                        int length = dt.Count(key, DistributedDataType.List);
                        foreach (ExtendedJsonValueBase container in dt.ListRange(key, 0, length))
                        {
                            elements.Add(RespValueCodec.FromRaw(container) ?? new byte[0]);
                        }
                        break;
                    }

                    case EntryType.Array:
                    {
                        foreach (ExtendedJsonValueBase container in dt.All(key, DistributedDataType.Set))
                        {
                            elements.Add(RespValueCodec.FromTagged(container) ?? new byte[0]);
                        }
                        break;
                    }

                    default:
                        return WrongType(writer);
                }
            }

            // The limit is checked after every element has been read.
            if (elements.Count > SortMaxElements)
            {
                writer.WriteError("ERR SORT refuses to sort more than " + SortMaxElements.ToString(CultureInfo.InvariantCulture) + " elements");
                return RespCommandOutcome.Continue;
            }

            // A BY pattern without '*' skips sorting entirely, DESC included.
            if (!by_static)
            {
                if (alpha && by == null)
                {
                    // With ALPHA and no BY, the elements are compared as bytes.
                    elements.Sort(CompareBytes);
                }
                else if (alpha)
                {
                    byte[][] weights = new byte[elements.Count][];
                    for (int index = 0; index < elements.Count; index++)
                    {
                        weights[index] = Lookup(by, elements[index], gateway, dt);
                    }
                    List<int> order = new List<int>(elements.Count);
                    for (int index = 0; index < elements.Count; index++)
                    {
                        order.Add(index);
                    }
                    // Equal weights fall back to element order, so the result does not depend on
                    // sort stability.
                    order.Sort((left, right) =>
                    {
                        int compared = CompareBytes(weights[left], weights[right]);
                        return compared != 0 ? compared : CompareBytes(elements[left], elements[right]);
                    });
                    List<byte[]> ordered = new List<byte[]>(elements.Count);
                    foreach (int index in order)
                    {
                        ordered.Add(elements[index]);
                    }
                    elements = ordered;
                }
                else
                {
                    // Every element gets a weight before any sorting, so a bad score is reported
                    // before any output is written.
                    Dictionary<int, double> weights = new Dictionary<int, double>();
                    for (int index = 0; index < elements.Count; index++)
                    {
                        // Without BY, each element is parsed as its own weight.
                        byte[] raw = by == null ? elements[index] : Lookup(by, elements[index], gateway, dt);
                        double value;
                        if (!TryDouble(raw, out value))
                        {
                            // An empty/missing weight sorts as 0; a present but non-numeric
                            // weight is a reported error.
                            if (raw == null || raw.Length == 0)
                            {
                                value = 0;
                            }
                            else
                            {
                                writer.WriteError("ERR One or more scores can't be converted into double");
                                return RespCommandOutcome.Continue;
                            }
                        }
                        weights[index] = value;
                    }

                    List<int> order = new List<int>(elements.Count);
                    for (int index = 0; index < elements.Count; index++)
                    {
                        order.Add(index);
                    }
                    order.Sort((left, right) =>
                    {
                        // Equal numeric weights fall back to byte order, as in the ALPHA branch.
                        int compared = weights[left].CompareTo(weights[right]);
                        return compared != 0 ? compared : CompareBytes(elements[left], elements[right]);
                    });

                    List<byte[]> ordered = new List<byte[]>(elements.Count);
                    foreach (int index in order)
                    {
                        ordered.Add(elements[index]);
                    }
                    elements = ordered;
                }

                if (descending)
                {
                    // Reversing after the tie-break also reverses the order among equal weights.
                    elements.Reverse();
                }
            }

            // LIMIT: negative offsets behave as 0; a count running past the end is clamped.
            if (offset > 0 || count >= 0)
            {
                // Example: 5 elements with LIMIT 3 10 gives skip 3 and take 2.
                int skip = offset < 0 ? 0 : (int)offset;
                if (skip > elements.Count)
                {
                    skip = elements.Count;
                }
                // A negative count takes everything after the skip.
                int take = count < 0 ? elements.Count - skip : (int)count;
                if (skip + take > elements.Count)
                {
                    take = elements.Count - skip;
                }
                // This guard covers a take that ends up below zero.
                elements = elements.GetRange(skip, take < 0 ? 0 : take);
            }

            List<byte[]> output = new List<byte[]>();
            if (patterns.Count == 0)
            {
                output.AddRange(elements);
            }
            else
            {
                foreach (byte[] element in elements)
                {
                    foreach (string pattern in patterns)
                    {
                        // A lookup that finds nothing adds null, which is written as a nil bulk
                        // string.
                        output.Add(pattern == "#" ? element : Lookup(pattern, element, gateway, dt));
                    }
                }
            }

            if (store == null)
            {
                writer.WriteArrayHeader(output.Count);
                foreach (byte[] value in output)
                {
                    writer.WriteBulkString(value);
                }
                return RespCommandOutcome.Continue;
            }

            // STORE replaces whatever the destination was, creating a list only for a
            // non-empty result (an empty one removes the key entirely).
            new RespStreamStore(dt).Delete(store);
            if (output.Count > 0)
            {
                if (!dt.Ensure(store, DistributedDataType.List))
                {
                    return WrongType(writer);
                }
                dt.ListPush(store, output, false);
            }
            // STORE answers with the number of values written, GET projections included.
            writer.WriteInteger(output.Count);
            return RespCommandOutcome.Continue;
        }

        private static bool SameTag(string key, string pattern)
        {
            string left = RedisKeyHash.GetTag(key);
            string right = RedisKeyHash.GetTag(pattern);
            // Keys without a hash tag never match, so an untagged source rejects every pattern and
            // STORE in cluster mode.
            return !String.IsNullOrEmpty(left) && String.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves a SORT external value for one element: a plain pattern is its first
        /// '*' replaced by the element and read as a key's value, and "key->field" reads
        /// that element-substituted key's hash field.
        /// </summary>
        private static byte[] Lookup(string pattern, byte[] element, RespCacheGateway gateway,
                                     RespDataTypeGateway dt)
        {
            int arrow = pattern.IndexOf("->", StringComparison.Ordinal);
            // An arrow at position 0 has no key part, so the whole pattern is read as a plain key.
            if (arrow > 0)
            {
                string hash_pattern = pattern.Substring(0, arrow);
                // The field is taken as written; only the key part gets the element.
                string field = pattern.Substring(arrow + 2);
                string hash_key = Substitute(hash_pattern, element);
                ICollection<ExtendedJsonValueBase> values = dt.HashGet(hash_key, new List<string> { field });
                if (values != null)
                {
                    foreach (ExtendedJsonValueBase value in values)
                    {
                        return RespValueCodec.FromRaw(value);
                    }
                }
                return null;
            }

            string key = Substitute(pattern, element);
            EntryType? type_out;
            byte[] value_out = gateway.Get(key, out type_out);
            // A counter has no byte value, so its number is returned as invariant decimal text.
            if (type_out == EntryType.Counter)
            {
                return System.Text.Encoding.ASCII.GetBytes(dt.CounterGet(key).ToString(CultureInfo.InvariantCulture));
            }

            // Any other stored type has no single value to read.
            if (type_out.HasValue && type_out != EntryType.CacheItem)
            {
                return null;
            }

            return value_out;
        }

        private static string Substitute(string pattern, byte[] element)
        {
            string member = element == null ? string.Empty : System.Text.Encoding.UTF8.GetString(element);
            int star = pattern.IndexOf('*');
            if (star < 0)
            {
                return pattern;
            }

            // Only the first '*' is replaced; any later '*' stays literal.
            return pattern.Substring(0, star) + member + pattern.Substring(star + 1);
        }

        private static int CompareBytes(byte[] left, byte[] right)
        {
            if (left == right)
            {
                return 0;
            }
            // A null sorts before every array, including an empty one.
            if (left == null)
            {
                return -1;
            }
            if (right == null)
            {
                return 1;
            }

            int common = left.Length < right.Length ? left.Length : right.Length;
            for (int index = 0; index < common; index++)
            {
                if (left[index] != right[index])
                {
                    // Binary collation, which is what SORT ALPHA on bytes means here.
                    return left[index] < right[index] ? -1 : 1;
                }
            }
            // When one array is a prefix of the other, the shorter one sorts first.
            return left.Length.CompareTo(right.Length);
        }

        private static bool TryLong(byte[] raw, out long value)
        {
            value = 0;
            return raw != null && raw.Length > 0
                   && long.TryParse(System.Text.Encoding.UTF8.GetString(raw), NumberStyles.AllowLeadingSign,
                                    CultureInfo.InvariantCulture, out value);
        }

        private static bool TryDouble(byte[] raw, out double value)
        {
            value = 0;
            return raw != null && raw.Length > 0
                   && double.TryParse(System.Text.Encoding.UTF8.GetString(raw), NumberStyles.Float,
                                      CultureInfo.InvariantCulture, out value);
        }

        private static bool Fail(RespWriter writer)
        {
            writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
            return false;
        }

        private static RespCommandOutcome NotAnInteger(RespWriter writer)
        {
            writer.WriteError("ERR value is not an integer or out of range");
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
            return value == null ? string.Empty : System.Text.Encoding.UTF8.GetString(value);
        }
    }
}
