/*
 * Implements RESP command handlers for counters, hashes, lists and sets on top of a
 * RespDataTypeGateway. Each public handler checks its argument count, decodes the key as UTF-8
 * text, and confirms the key's type with Exists or Ensure. Read-modify-write steps run inside the
 * gateway's per-key Lock. The reply goes to the RespWriter, and the handler returns
 * RespCommandOutcome.Continue on every path, errors included. Private helpers share integer
 * parsing, negative-index handling, value decoding, error replies, and removal of containers left
 * empty by a delete or pop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Holds no per-call state: every handler works only through the request, writer and gateway
    /// passed in, so handlers can be called for any connection.
    /// </summary>
    internal static class RespDataTypeCommands
    {
        /// <summary>
        /// Prefix for the log entries written by DeleteIfEmpty when removing an emptied container
        /// fails.
        /// </summary>
        private const string Module = "RespDataTypeCommands";

        #region --- counters ---

        //INCR/DECR/INCRBY/DECRBY
        public static RespCommandOutcome IncrBy(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            string name, long delta, bool takeDelta)
        {
            // INCR and DECR take only a key and use the delta the caller supplies; INCRBY and
            // DECRBY take key plus amount, so they expect 2 arguments (for example INCRBY k 5).
            int expected = takeDelta ? 2 : 1;
            if (request.ArgCount != expected)
                return WrongArgs(writer, name);

            string key = Text(request.GetArg(0));
            if (takeDelta)
            {
                // A non-integer amount is rejected before the key is touched, so nothing is
                // created or changed.
                if (!TryParseLong(request.GetArg(1), out long parsed))
                {
                    writer.WriteError("ERR value is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }
                // DECRBY is handled as an add of the negated amount: DECRBY k 3 becomes delta -3,
                // and CounterAdd then subtracts 3.
                delta = (name == "DECRBY") ? -parsed : parsed;
            }

            // When Ensure cannot make or confirm a counter, the key holds some other type. It is
            // handed to AdoptStringAsCounter, which accepts only a string holding an integer and
            // answers WRONGTYPE otherwise.
            if (!dt.Ensure(key, DistributedDataType.Counter))
                return AdoptStringAsCounter(dt, key, delta, writer);

            return AddToCounter(dt, key, delta, writer);
        }

        /// <summary>
        /// Adds delta through the gateway and writes the new total. An OverflowException from
        /// CounterAdd becomes an error reply instead of escaping to the connection loop.
        /// </summary>
        private static RespCommandOutcome AddToCounter(RespDataTypeGateway dt, string key, long delta, RespWriter writer)
        {
            try
            {
                writer.WriteInteger(dt.CounterAdd(key, delta));
            }
            catch (OverflowException)
            {
                writer.WriteError("ERR increment or decrement would overflow");
            }
            return RespCommandOutcome.Continue;
        }

        //a plain string value holding an integer is re-typed as a counter.
        //TTL is preserved across the re-type.
        private static RespCommandOutcome AdoptStringAsCounter(RespDataTypeGateway dt, string key, long delta,
            RespWriter writer)
        {
            long result;
            // The per-key lock keeps the read, delete and recreate below from interleaving with
            // other locked commands on the same key.
            using (dt.Lock(key))
            {
                byte[] current = dt.GetString(key);
                // Another INCR may have made the key a counter while this one waited for the lock.
                if (current == null && dt.Exists(key, DistributedDataType.Counter, out _))
                    return AddToCounter(dt, key, delta, writer);
                // No string value and no counter means a list, set, hash or similar value, so the
                // reply is WRONGTYPE.
                if (current == null)
                    return WrongType(writer);

                // The stored string must be plain digits with an optional sign. For example "12"
                // is accepted, while " 12" or "1.5" are rejected with the integer error.
                if (!TryParseStrictLong(current, out long base_))
                {
                    writer.WriteError("ERR value is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }

                try
                {
                    // checked makes the sum throw instead of wrapping. For example,
                    // 9223372036854775807 + 1 raises OverflowException and produces the overflow
                    // error, leaving the string untouched.
                    result = checked(base_ + delta);
                }
                catch (OverflowException)
                {
                    writer.WriteError("ERR increment or decrement would overflow");
                    return RespCommandOutcome.Continue;
                }

                // The TTL is read before DeleteKey, because deleting drops the expiry. Only a
                // value of 0 or more is restored afterwards.
                long ttlMs = dt.GetTtlMilliseconds(key);
                dt.DeleteKey(key);
                // The string is deleted so that Ensure can recreate the key as a counter. If that
                // fails, the old string is already gone, and an error is written.
                if (!dt.Ensure(key, DistributedDataType.Counter))
                {
                    writer.WriteError("ERR value is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }
                dt.CounterSet(key, result);
                if (ttlMs >= 0)
                    dt.SetTtlMilliseconds(key, ttlMs);
            }

            // The result is written after the lock is released. By then the value is already
            // stored, so the reply does not depend on later commands.
            writer.WriteInteger(result);
            return RespCommandOutcome.Continue;
        }
        #endregion

        #region --- hashes ---

        /// <summary>
        /// Serves both HSET and HMSET. legacyOk selects HMSET's name in the argument error and its
        /// "OK" reply, instead of HSET's count of newly added fields.
        /// </summary>
        public static RespCommandOutcome HSet(RespRequest request, RespWriter writer, RespDataTypeGateway dt, bool legacyOk)
        {
            // Needs the key plus one or more field/value pairs, so the total must be odd and at
            // least 3. For example, HSET k f1 v1 f2 v2 gives 5, while HSET k f1 gives 2 and is
            // rejected.
            if (request.ArgCount < 3 || (request.ArgCount - 1) % 2 != 0)
                return WrongArgs(writer, legacyOk ? "hmset" : "hset");

            string key = Text(request.GetArg(0));
            if (!dt.Ensure(key, DistributedDataType.Dictionary))
                return WrongType(writer);

            // If a field repeats in one call, the later value overwrites the earlier one here, so
            // only the last value for that field is written.
            Dictionary<string, byte[]> pairs = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Keeps every field as given, including repeats, so the counting loop checks each
            // occurrence against the stored hash.
            List<string> order = new List<string>();
            for (int i = 1; i < request.ArgCount; i += 2)
            {
                string field = Text(request.GetArg(i));
                pairs[field] = request.GetArg(i + 1);
                order.Add(field);
            }

            int addedCount = 0;
            // Counting and writing happen under one lock, so the count reflects the hash exactly
            // as it was just before this write.
            using (dt.Lock(key))
            {
                foreach (string field in order)
                {
                    if (!dt.HashContains(key, field))
                        addedCount++;
                }
                // All pairs are written in one HashSet call after counting, so fields set by this
                // call are never counted as already present.
                dt.HashSet(key, pairs);
            }

            if (legacyOk)
                writer.WriteSimpleString("OK");
            else
                writer.WriteInteger(addedCount);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HStrLen(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "hstrlen");

            string key = Text(request.GetArg(0));
            // A missing hash gives length 0, not an error; only a key of another type gives
            // WRONGTYPE.
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            byte[] val = FirstRaw(dt.HashGet(key, new List<string> { Text(request.GetArg(1)) }));
            // The reported length is the byte count of the decoded value. A field whose value
            // decodes to null is written as an empty array by FirstRaw, so it reports 0, the same
            // as a missing field.
            writer.WriteInteger(val == null ? 0 : val.Length);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HGet(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "hget");

            string key = Text(request.GetArg(0));
            string field = Text(request.GetArg(1));
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                // A missing hash and a missing field both reply with a null bulk string.
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            byte[] val = FirstRaw(dt.HashGet(key, new List<string> { field }));
            if (val == null)
                writer.WriteNull();
            else
                writer.WriteBulkString(val);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HMGet(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, "hmget");

            string key = Text(request.GetArg(0));
            bool exists = dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType);
            // The type error is checked before the array header is written, so an error is never
            // mixed into a partly written array.
            if (wrongType)
                return WrongType(writer);

            // The header always promises one entry per requested field. Each branch below writes
            // exactly one entry, either a value or a null.
            writer.WriteArrayHeader(request.ArgCount - 1);
            for (int i = 1; i < request.ArgCount; i++)
            {
                if (!exists)
                {
                    writer.WriteNull();
                    continue;
                }
                // Each field is a separate lookup outside any lock, so on a changing hash the
                // values may come from different moments.
                byte[] val = FirstRaw(dt.HashGet(key, new List<string> { Text(request.GetArg(i)) }));
                if (val == null)
                    writer.WriteNull();
                else
                    writer.WriteBulkString(val);
            }
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HDel(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, "hdel");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            int removed;
            // Fields are filtered under the lock, so the removed count covers only fields present
            // at that moment, and HashRemove is skipped when none are.
            using (dt.Lock(key))
            {
                List<string> fields = new List<string>();
                for (int i = 1; i < request.ArgCount; i++)
                {
                    string field = Text(request.GetArg(i));
                    if (dt.HashContains(key, field)) fields.Add(field);
                }
                removed = fields.Count == 0 ? 0 : dt.HashRemove(key, fields);
            }

            // DeleteIfEmpty runs after the lock above is released and takes the lock again itself.
            // A hash emptied by this call is then removed as a key.
            DeleteIfEmpty(dt, key, DistributedDataType.Dictionary);
            writer.WriteInteger(removed);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HExists(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "hexists");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            writer.WriteInteger(dt.HashContains(key, Text(request.GetArg(1))) ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HSetNx(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
                return WrongArgs(writer, "hsetnx");

            string key = Text(request.GetArg(0));
            string field = Text(request.GetArg(1));
            // Ensure runs before the lock. The check-and-set below is what makes the write
            // conditional.
            if (!dt.Ensure(key, DistributedDataType.Dictionary))
                return WrongType(writer);

            bool added = false;
            using (dt.Lock(key))
            {
                // The existence check and the write share one lock, so two concurrent HSETNX calls
                // on the same field cannot both report 1.
                if (!dt.HashContains(key, field))
                {
                    dt.HashSet(key, new Dictionary<string, byte[]>(StringComparer.Ordinal) { { field, request.GetArg(2) } });
                    added = true;
                }
            }
            writer.WriteInteger(added ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome HLen(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 1)
                return WrongArgs(writer, "hlen");
            return CountOf(request, writer, dt, DistributedDataType.Dictionary);
        }

        //HKEYS / HVALS / HGETALL share one walk of the dictionary
        public static RespCommandOutcome HEnumerate(RespRequest request, RespWriter writer, RespDataTypeGateway dt, string name)
        {
            // name is the upper-case command name and chooses the output below. It is lower-cased
            // only for the argument error text.
            if (request.ArgCount != 1)
                return WrongArgs(writer, name.ToLowerInvariant());

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            List<KeyValuePair<string, ExtendedJsonValueBase>> pairs = dt.AllPairs(key);
            if (name == "HGETALL")
            {
                // HGETALL writes a flat key, value, key, value sequence, so 3 pairs give an array
                // header of 6.
                writer.WriteArrayHeader(pairs.Count * 2);
                foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in pairs)
                {
                    writer.WriteBulkString(pair.Key);
                    // A value that decodes to null is still sent as an empty bulk string, keeping
                    // the element count equal to the header.
                    writer.WriteBulkString(RespValueCodec.FromRaw(pair.Value) ?? Array.Empty<byte>());
                }
            }
            else
            {
                writer.WriteArrayHeader(pairs.Count);
                foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in pairs)
                {
                    // Any name other than HGETALL or HKEYS writes values, so HVALS relies on being
                    // the only other caller.
                    if (name == "HKEYS")
                        writer.WriteBulkString(pair.Key);
                    else
                        writer.WriteBulkString(RespValueCodec.FromRaw(pair.Value) ?? Array.Empty<byte>());
                }
            }
            return RespCommandOutcome.Continue;
        }
        #endregion

        #region --- lists ---

        /// <summary>
        /// atHead selects LPUSH or RPUSH behaviour. onlyIfExists is used for the variants that push
        /// only onto an existing list, and those never create the key.
        /// </summary>
        public static RespCommandOutcome Push(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            bool atHead, bool onlyIfExists = false)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, request.Name.ToLowerInvariant());

            string key = Text(request.GetArg(0));
            // With onlyIfExists the Ensure call is skipped, so a missing key is not created. Its
            // existence is checked under the lock below instead.
            if (!onlyIfExists && !dt.Ensure(key, DistributedDataType.List))
                return WrongType(writer);

            // All values go to ListPush in argument order in one call. The head or tail placement
            // of the batch is left to the gateway.
            List<byte[]> values = new List<byte[]>();
            for (int i = 1; i < request.ArgCount; i++)
                values.Add(request.GetArg(i));

            int length;
            using (dt.Lock(key))
            {
                if (onlyIfExists && !dt.Exists(key, DistributedDataType.List, out bool wrongType))
                {
                    if (wrongType)
                        return WrongType(writer);
                    //waiters are signalled even when nothing was pushed
                    RespBlockingWait.Signal(key);
                    writer.WriteInteger(0);
                    return RespCommandOutcome.Continue;
                }
                dt.ListPush(key, values, atHead);
                // The length is read under the same lock as the push, so it includes this push and
                // nothing pushed after it.
                length = dt.Count(key, DistributedDataType.List);
                // Blocked readers on this key are signalled while the lock is still held, after
                // the new items are stored.
                RespBlockingWait.Signal(key);
            }

            writer.WriteInteger(length);
            return RespCommandOutcome.Continue;
        }


        public static RespCommandOutcome Pop(RespRequest request, RespWriter writer, RespDataTypeGateway dt, bool fromHead)
        {
            if (request.ArgCount < 1 || request.ArgCount > 2)
                return WrongArgs(writer, fromHead ? "lpop" : "rpop");

            string key = Text(request.GetArg(0));
            // A missing list replies null whether or not a count was given.
            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                if (request.ArgCount == 2)
                    writer.WriteNull();
                else
                    writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            int want = 1;
            bool hasCount = request.ArgCount == 2;
            if (hasCount)
            {
                // A count that is not an integer, or is negative, is rejected. A count of 0 is
                // allowed and pops nothing.
                if (!TryParseLong(request.GetArg(1), out long count) || count < 0)
                {
                    writer.WriteError("ERR value is out of range, must be positive");
                    return RespCommandOutcome.Continue;
                }
                want = (int)count;
            }

            List<byte[]> popped = new List<byte[]>();
            using (dt.Lock(key))
            {
                // Each pass re-reads the length and removes one end item, stopping early once the
                // list is empty or an item cannot be read. For example, RPOP k 5 on a 3-item list
                // pops 3.
                for (int i = 0; i < want; i++)
                {
                    int length = dt.Count(key, DistributedDataType.List);
                    if (length == 0) break;
                    // Index 0 is the head. length - 1 is the tail, which is recomputed every pass
                    // because each removal shortens the list.
                    int index = fromHead ? 0 : length - 1;
                    ExtendedJsonValueBase item = dt.ListItemAt(key, index);
                    if (item == null)
                        break;
                    popped.Add(RespValueCodec.FromRaw(item) ?? Array.Empty<byte>());
                    dt.ListRemoveAt(key, index);
                }
            }

            // A list emptied by this pop is deleted as a key, as for hashes and sets.
            DeleteIfEmpty(dt, key, DistributedDataType.List);

            // Without a count the reply is a single bulk string or null. With a count it is an
            // array of the popped items, or null when none were popped (for example with count 0).
            if (!hasCount)
            {
                if (popped.Count == 0)
                    writer.WriteNull();
                else
                    writer.WriteBulkString(popped[0]);
            }
            else if (popped.Count == 0)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteArrayHeader(popped.Count);
                foreach (byte[] val in popped)
                    writer.WriteBulkString(val);
            }
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome LLen(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 1)
                return WrongArgs(writer, "llen");
            return CountOf(request, writer, dt, DistributedDataType.List);
        }

        public static RespCommandOutcome LIndex(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "lindex");

            string key = Text(request.GetArg(0));
            // The index is parsed before the key is checked, so a bad index gives an error even
            // when the key does not exist.
            if (!TryParseLong(request.GetArg(1), out long raw))
            {
                writer.WriteError("ERR value is not an integer or out of range");
                return RespCommandOutcome.Continue;
            }

            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            int length = dt.Count(key, DistributedDataType.List);
            // Negative indexes count from the end. With length 5, -1 becomes 4 and -6 becomes -1,
            // which then fails the range check and replies null.
            int index = Normalise(raw, length);
            if (index < 0 || index >= length)
            {
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            ExtendedJsonValueBase item = dt.ListItemAt(key, index);
            if (item == null)
                writer.WriteNull();
            else
                writer.WriteBulkString(RespValueCodec.FromRaw(item) ?? Array.Empty<byte>());
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome LSet(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
                return WrongArgs(writer, "lset");

            string key = Text(request.GetArg(0));
            if (!TryParseLong(request.GetArg(1), out long raw))
            {
                writer.WriteError("ERR value is not an integer or out of range");
                return RespCommandOutcome.Continue;
            }

            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                // Unlike LINDEX, a missing key is an error here, because there is no element to
                // replace.
                writer.WriteError("ERR no such key");
                return RespCommandOutcome.Continue;
            }

            using (dt.Lock(key))
            {
                // The length and the write are under one lock, so the range check holds for the
                // index that ListSet receives.
                int length = dt.Count(key, DistributedDataType.List);
                int index = Normalise(raw, length);
                if (index < 0 || index >= length)
                {
                    writer.WriteError("ERR index out of range");
                    return RespCommandOutcome.Continue;
                }
                dt.ListSet(key, index, request.GetArg(2));
            }

            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome LRange(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
                return WrongArgs(writer, "lrange");

            string key = Text(request.GetArg(0));
            if (!TryParseLong(request.GetArg(1), out long startRaw) || !TryParseLong(request.GetArg(2), out long stopRaw))
            {
                writer.WriteError("ERR value is not an integer or out of range");
                return RespCommandOutcome.Continue;
            }

            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            int length = dt.Count(key, DistributedDataType.List);
            if (length == 0)
            {
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            // With length 5, start -3 becomes 2 and stop -1 becomes 4. start -10 becomes -5 and is
            // clamped to 0; stop 100 is clamped to 4.
            int start = Normalise(startRaw, length);
            int stop = Normalise(stopRaw, length);
            if (start < 0) start = 0;
            if (stop >= length) stop = length - 1;
            // After clamping, an empty or inverted range gives an empty array. For example, start
            // 3 and stop 1, or start 7 on a 5-item list.
            if (start > stop || start >= length)
            {
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            // ListRange takes a start and a count, so the inclusive range 2..4 is passed as start
            // 2, count 3.
            IList<ExtendedJsonValueBase> items = dt.ListRange(key, start, stop - start + 1);
            if (items == null)
            {
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            writer.WriteArrayHeader(items.Count);
            foreach (ExtendedJsonValueBase item in items)
                writer.WriteBulkString(RespValueCodec.FromRaw(item) ?? Array.Empty<byte>());
            return RespCommandOutcome.Continue;
        }
        #endregion

        #region --- sets ---

        public static RespCommandOutcome SAdd(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, "sadd");

            string key = Text(request.GetArg(0));
            if (!dt.Ensure(key, DistributedDataType.Set))
                return WrongType(writer);

            List<byte[]> members = new List<byte[]>();
            // Duplicates within one call are detected by the Base64 text of the member bytes,
            // which compares members byte for byte. SADD k a a b counts at most 2 additions.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int added = 0;
            using (dt.Lock(key))
            {
                for (int i = 1; i < request.ArgCount; i++)
                {
                    byte[] member = request.GetArg(i);
                    // A null argument is fingerprinted as empty bytes, so it counts as the same
                    // member as an empty argument.
                    string fingerprint = Convert.ToBase64String(member ?? Array.Empty<byte>());
                    if (!seen.Add(fingerprint))
                        continue;  //duplicate within one call - redis counts the distinct delta only
                    members.Add(member);
                    // Only members absent before this call are counted. The membership check and
                    // the SetAdd below share one lock, so the count matches the write.
                    if (!dt.SetContains(key, member))
                        added++;
                }
                // Only distinct members reach SetAdd, in first-seen order.
                dt.SetAdd(key, members);
            }

            writer.WriteInteger(added);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome SRem(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2)
                return WrongArgs(writer, "srem");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Set, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            int removed;
            using (dt.Lock(key))
            {
                List<byte[]> members = new List<byte[]>();
                for (int i = 1; i < request.ArgCount; i++)
                {
                    byte[] member = request.GetArg(i);
                    if (dt.SetContains(key, member)) members.Add(member);
                }
                // Members are filtered under the lock, so the reply counts only members present at
                // that moment, and SetRemove is skipped when none are.
                removed = members.Count == 0 ? 0 : dt.SetRemove(key, members);
            }

            // A set emptied by this removal is deleted as a key.
            DeleteIfEmpty(dt, key, DistributedDataType.Set);
            writer.WriteInteger(removed);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome SIsMember(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "sismember");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Set, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            writer.WriteInteger(dt.SetContains(key, request.GetArg(1)) ? 1 : 0);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome SCard(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 1)
                return WrongArgs(writer, "scard");
            return CountOf(request, writer, dt, DistributedDataType.Set);
        }

        public static RespCommandOutcome SMembers(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 1)
                return WrongArgs(writer, "smembers");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Set, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            // Set members are decoded with FromTagged, while hash and list values use FromRaw.
            // Each container's values must be read with the decoder matching how they were stored.
            List<ExtendedJsonValueBase> members = dt.All(key, DistributedDataType.Set);
            writer.WriteArrayHeader(members.Count);
            foreach (ExtendedJsonValueBase member in members)
                writer.WriteBulkString(RespValueCodec.FromTagged(member) ?? Array.Empty<byte>());
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome SPop(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 1 || request.ArgCount > 2)
                return WrongArgs(writer, "spop");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Set, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                // A missing set replies null even when a count was given, so SPOP with a count can
                // answer with null as well as an array.
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            int want = 1;
            bool hasCount = request.ArgCount == 2;
            if (hasCount)
            {
                if (!TryParseLong(request.GetArg(1), out long count) || count < 0)
                {
                    writer.WriteError("ERR value is out of range, must be positive");
                    return RespCommandOutcome.Continue;
                }
                want = (int)count;
            }

            List<byte[]> popped = new List<byte[]>();
            using (dt.Lock(key))
            {
                // One SetPop per requested member, stopping when the gateway returns null, so
                // asking for more members than exist pops all of them.
                for (int i = 0; i < want; i++)
                {
                    ExtendedJsonValueBase member = dt.SetPop(key);
                    if (member == null)
                        break;
                    popped.Add(RespValueCodec.FromTagged(member) ?? Array.Empty<byte>());
                }
            }

            DeleteIfEmpty(dt, key, DistributedDataType.Set);

            // With a count, an existing set replies with an array even if nothing was popped. Pop
            // on a list replies null in that case.
            if (!hasCount)
            {
                if (popped.Count == 0)
                    writer.WriteNull();
                else
                    writer.WriteBulkString(popped[0]);
            }
            else
            {
                writer.WriteArrayHeader(popped.Count);
                foreach (byte[] member in popped)
                    writer.WriteBulkString(member);
            }
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome SRandMember(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 1 || request.ArgCount > 2)
                return WrongArgs(writer, "srandmember");

            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, DistributedDataType.Set, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                // A missing set gives an empty array when a count was given, and null otherwise.
                if (request.ArgCount == 2)
                    writer.WriteEmptyArray();
                else
                    writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            if (request.ArgCount == 1)
            {
                byte[] one = FirstTagged(dt.SetRandom(key, 1));
                if (one == null)
                    writer.WriteNull();
                else
                    writer.WriteBulkString(one);
                return RespCommandOutcome.Continue;
            }

            if (!TryParseLong(request.GetArg(1), out long requested))
            {
                writer.WriteError("ERR value is not an integer or out of range");
                return RespCommandOutcome.Continue;
            }

            // A count of 0 replies with an empty array without asking the gateway.
            if (requested == 0)
            {
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            // Math.Abs throws for long.MinValue, so that value is mapped to long.MaxValue first.
            // The magnitude is then capped at int.MaxValue for the gateway call.
            long magnitude = (requested == long.MinValue) ? long.MaxValue : Math.Abs(requested);
            int bounded = magnitude > int.MaxValue ? int.MaxValue : (int)magnitude;
            ICollection<ExtendedJsonValueBase> drawn = dt.SetRandom(key, bounded);
            List<byte[]> members = new List<byte[]>(drawn.Count);
            foreach (ExtendedJsonValueBase item in drawn)
                members.Add(RespValueCodec.FromTagged(item) ?? Array.Empty<byte>());

            //a NEGATIVE count keeps asking and allows repeats; repeats are written as they are drawn
            if (requested < 0 && members.Count > 0)
            {
                Random rng = new Random();
                // A negative count asks for exactly |count| results. For example, with count -5
                // and 3 members returned, the header says 5: the 3 drawn members are written, then
                // 2 more picked at random from them.
                int total = Math.Max(members.Count, bounded);
                writer.WriteArrayHeader(total);
                foreach (byte[] member in members)
                    writer.WriteBulkString(member);
                for (int i = members.Count; i < total; i++)
                    writer.WriteBulkString(members[rng.Next(members.Count)]);
                return RespCommandOutcome.Continue;
            }

            // A positive count writes whatever the gateway returned, so the array may be shorter
            // than requested.
            writer.WriteArrayHeader(members.Count);
            foreach (byte[] member in members)
                writer.WriteBulkString(member);
            return RespCommandOutcome.Continue;
        }
        #endregion

        #region --- helpers ---

        /// <summary>
        /// Shared by HLEN, LLEN and SCARD, whose callers have already checked for exactly one
        /// argument. A missing key counts as 0.
        /// </summary>
        private static RespCommandOutcome CountOf(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            DistributedDataType type)
        {
            string key = Text(request.GetArg(0));
            if (!dt.Exists(key, type, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            writer.WriteInteger(dt.Count(key, type));
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Takes the key's lock again and re-counts, so a container refilled since the caller's own
        /// lock was released is kept.
        /// </summary>
        private static void DeleteIfEmpty(RespDataTypeGateway dt, string key, DistributedDataType type)
        {
            //an empty container is deleted, as redis does
            try
            {
                using (dt.Lock(key))
                {
                    if (dt.Count(key, type) == 0)
                        dt.DeleteKey(key);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the caller's reply for the completed
                // operation is still written.
                RespLog.Detail(Module + ".DeleteIfEmpty", key + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A negative index counts from the end by adding length. For example, index -2 with length
        /// 5 gives 3.
        /// </summary>
        private static int Normalise(long index, int length)
        {
            long normalised = index < 0 ? length + index : index;
            // Results beyond the int range are clamped instead of wrapped, so an index like 2^40
            // stays too large and fails the caller's range check.
            if (normalised < int.MinValue) return int.MinValue;
            if (normalised > int.MaxValue) return int.MaxValue;
            return (int)normalised;
        }

        /// <summary>
        /// Decodes only the first element. A null or empty collection returns null, meaning
        /// "absent", while a present value that decodes to null becomes an empty array.
        /// </summary>
        private static byte[] FirstRaw(ICollection<ExtendedJsonValueBase> values)
        {
            if (values == null) return null;
            foreach (ExtendedJsonValueBase value in values)
                return RespValueCodec.FromRaw(value) ?? Array.Empty<byte>();
            return null;
        }

        /// <summary>
        /// Same as FirstRaw but uses the tagged decoding that set members need.
        /// </summary>
        private static byte[] FirstTagged(ICollection<ExtendedJsonValueBase> values)
        {
            if (values == null) return null;
            foreach (ExtendedJsonValueBase value in values)
                return RespValueCodec.FromTagged(value) ?? Array.Empty<byte>();
            return null;
        }

        private static bool TryParseLong(byte[] value, out long result)
        {
            result = 0;
            if (value == null || value.Length == 0) return false;
            string text = System.Text.Encoding.UTF8.GetString(value);
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 42 " and
            // "+42" both parse here. TryParseStrictLong rejects the first.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        //redis integer semantic: digits with one optional leading sign, nothing mixed in
        private static bool TryParseStrictLong(byte[] value, out long result)
        {
            result = 0;
            if (value == null || value.Length == 0) return false;
            string text = System.Text.Encoding.UTF8.GetString(value);
            if (text.Length == 0) return false;
            // At most one leading sign is skipped, so "+7" and "-7" pass the digit scan but "--7"
            // does not.
            int start = (text[0] == '-' || text[0] == '+') ? 1 : 0;
            // A lone sign such as "-" is rejected, because no digits follow it.
            if (start >= text.Length) return false;
            for (int i = start; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9') return false;
            }
            // The digit scan cannot catch out-of-range values. "99999999999999999999" passes it,
            // and TryParse then returns false, which the caller reports as the integer error.
            return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);
        }

        private static RespCommandOutcome WrongType(RespWriter writer)
        {
            writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
        {
            // The command name is inserted as given. Callers pass it in lower case, matching the
            // form of the reply text.
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        private static string Text(byte[] value)
        {
            // A null argument becomes the empty string, so key and field lookups never receive
            // null.
            return value == null ? string.Empty : System.Text.Encoding.UTF8.GetString(value);
        }
        #endregion
    }
}
