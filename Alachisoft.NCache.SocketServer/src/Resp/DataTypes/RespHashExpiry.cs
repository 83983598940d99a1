/*
 * Implements the hash field-expiration commands of the RESP protocol by mapping per-field requests
 * onto the one expiration that the whole hash key carries. Each public handler checks arity,
 * parses its option tokens and the shared FIELDS block through ReadFields, and checks the key's
 * type through the data-type gateway. It then takes the key's lock before reading the current
 * field names and changing the key's TTL. Because only the key has a TTL, a change is made only
 * when CoversEveryField shows that the request names every field now in the hash. Replies are
 * arrays of integer codes, bulk strings or nulls, errors go straight to the writer, and every
 * handler returns Continue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Per-field expirations on hashes and the commands that read or write them (Redis 7.4+).
    /// </summary>
    internal static class RespHashExpiry
    {
        /// <summary>
        /// Absolute deadlines (the AT variants) are offsets from this UTC Unix epoch, and absolute
        /// reads subtract it to turn a deadline back into Unix time.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Redis reports a missing field/key, an unmet NX/XX/GT/LT, and an immediate deletion with these codes.
        private const long NoSuchKeyOrField = -2;
        /// <summary>
        /// Also returned for a present field when the request does not name every field of the
        /// hash, not only when a guard fails.
        /// </summary>
        private const long ConditionNotMet = 0;
        private const long Applied = 1;
        private const long DeletedImmediately = 2;
        /// <summary>
        /// Read commands report this when the key has no TTL, and HPERSIST reports it when there is
        /// no expiration to remove.
        /// </summary>
        private const long NoExpiry = -1;

        /// <summary>
        /// The optional NX/XX/GT/LT token of the expire commands, tested by GuardAllows against the
        /// key's remaining TTL; Always applies when no token is given.
        /// </summary>
        private enum RespExpiryGuard
        {
            Always,
            IfNoExpiry,
            IfHasExpiry,
            IfGreater,
            IfLess
        }

        // ---- HEXPIRE / HPEXPIRE / HEXPIREAT / HPEXPIREAT ----
        public static RespCommandOutcome Expire(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            string command, long unitMs, bool absolute)
        {
            // unitMs scales 'when' to milliseconds (1000 for the seconds variants, 1 for the
            // millisecond ones), and absolute reads it as Unix time instead of an offset from now.
            // Requests that pass this count but lack a field are still rejected by ReadFields.
            if (request.ArgCount < 4)
                return WrongArgs(writer, command.ToLowerInvariant());

            string key = Text(request.GetArg(0));

            // A leading sign is accepted, so zero or negative times parse; a relative time of 0
            // gives a deadline of now, which takes the immediate-deletion path below.
            if (!TryLong(request.GetArg(1), out long when))
                return NotAnInteger(writer);

            // The fourth token is either one of NX/XX/GT/LT or the FIELDS keyword itself.
            int at = 2;
            RespExpiryGuard guard = RespExpiryGuard.Always;
            // Only one guard token is consumed; a second one sits where FIELDS is expected, and
            // ReadFields then reports the missing keyword.
            if (request.ArgEquals(at, "NX")) { guard = RespExpiryGuard.IfNoExpiry; at++; }
            else if (request.ArgEquals(at, "XX")) { guard = RespExpiryGuard.IfHasExpiry; at++; }
            else if (request.ArgEquals(at, "GT")) { guard = RespExpiryGuard.IfGreater; at++; }
            else if (request.ArgEquals(at, "LT")) { guard = RespExpiryGuard.IfLess; at++; }

            // On null, ReadFields has already written the error reply, so the handler only
            // returns.
            List<string> fields = ReadFields(request, ref at, writer);
            if (fields == null)
                return RespCommandOutcome.Continue;

            // A missing key answers -2 for every requested field, while a key of another type
            // answers with a single WRONGTYPE error instead of an array.
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);

                WriteAll(writer, fields.Count, NoSuchKeyOrField);
                return RespCommandOutcome.Continue;
            }

            // Example: HPEXPIRE with when 1500 gives now plus 1.5 s, while HEXPIREAT with when 100
            // gives epoch plus 100 s, which is already past.
            DateTime deadline = absolute
                ? Epoch.AddMilliseconds(when * unitMs)
                : DateTime.UtcNow.AddMilliseconds(when * unitMs);
            // A negative value means the key has no TTL, which is how GuardAllows reads it.
            long existingMs = dt.GetTtlMilliseconds(key);

            // The field names, the coverage and guard decisions, the TTL change and the reply are
            // all produced while this lock is held.
            using (dt.Lock(key))
            {
                HashSet<string> current = FieldNames(dt, key);
                var outcomes = new long[fields.Count];
                // Example: with hash {a,b}, FIELDS 1 a is not covering and a gets 0; FIELDS 3 a b
                // c is covering, and c still gets -2.
                bool coversWholeHash = CoversEveryField(fields, current);
                // The guard is evaluated once for the key, so every present field shares its
                // result.
                bool conditionHolds = GuardAllows(guard, existingMs, deadline);

                // A passed deadline deletes the field outright instead of scheduling a lapse.
                bool deletesFields = deadline <= DateTime.UtcNow;

                for (int i = 0; i < fields.Count; i++)
                {
                    // Precedence per field: a missing name gives -2, then a failed coverage or
                    // guard gives 0, and otherwise the result is 2 when deleting and 1 when
                    // setting.
                    if (!current.Contains(fields[i]))
                        outcomes[i] = NoSuchKeyOrField;
                    else if (!coversWholeHash || !conditionHolds)
                        outcomes[i] = ConditionNotMet;
                    else
                        outcomes[i] = deletesFields ? DeletedImmediately : Applied;
                }

                // A field-level expiration only counts when it reaches every field in the hash,
                // so the whole hash is written back when it is set and dropped when the deadline is past.
                if (coversWholeHash && conditionHolds)
                {
                    // Deleting the key removes every field at once, matching the 2 reported for
                    // each of them.
                    if (deletesFields)
                        dt.DeleteKey(key);
                    else
                        dt.SetTtlMilliseconds(key, (long)(deadline - DateTime.UtcNow).TotalMilliseconds);
                }

                // One code per requested name, in request order, including repeated names.
                writer.WriteArrayHeader(outcomes.Length);
                foreach (long o in outcomes)
                    writer.WriteInteger(o);
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// A negative existingMs means no expiry, which acts as infinite: GT can never beat it and
        /// LT always does. Example: with 5000 ms left and a deadline of now plus 3 s, GT is false
        /// and LT is true.
        /// </summary>
        private static bool GuardAllows(RespExpiryGuard guard, long existingMs, DateTime deadline)
        {
            switch (guard)
            {
                case RespExpiryGuard.IfNoExpiry:
                    return existingMs < 0;
                case RespExpiryGuard.IfHasExpiry:
                    return existingMs >= 0;
                case RespExpiryGuard.IfGreater:
                    return existingMs >= 0 && deadline > DateTime.UtcNow.AddMilliseconds(existingMs);
                case RespExpiryGuard.IfLess:
                    return existingMs < 0 || deadline < DateTime.UtcNow.AddMilliseconds(existingMs);
                default:
                    return true;
            }
        }

        // ---- HTTL / HPTTL / HEXPIRETIME / HPEXPIRETIME ----
        public static RespCommandOutcome Read(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            string command, long unitMs, bool absolute)
        {
            // unitMs picks seconds or milliseconds, and absolute returns Unix time instead of time
            // remaining.
            if (request.ArgCount < 3)
                return WrongArgs(writer, command.ToLowerInvariant());

            string key = Text(request.GetArg(0));

            int at = 1;
            List<string> fields = ReadFields(request, ref at, writer);
            if (fields == null)
                return RespCommandOutcome.Continue;

            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);

                WriteAll(writer, fields.Count, NoSuchKeyOrField);
                return RespCommandOutcome.Continue;
            }

            // Every present field reports the same value because the TTL belongs to the key, not
            // to single fields.
            HashSet<string> present = FieldNames(dt, key);
            long ttlMs = dt.GetTtlMilliseconds(key);

            writer.WriteArrayHeader(fields.Count);
            foreach (string field in fields)
            {
                if (!present.Contains(field))
                {
                    writer.WriteInteger(NoSuchKeyOrField);
                    continue;
                }

                if (ttlMs < 0)
                {
                    writer.WriteInteger(NoExpiry);
                    continue;
                }

                // The cast applies before the integer division. Example: ttlMs 2500 with unitMs
                // 1000 gives 2 for HTTL, and for HEXPIRETIME it gives the whole seconds from the
                // epoch to now plus 2.5 s.
                long value = absolute
                    ? (long)(DateTime.UtcNow.AddMilliseconds(ttlMs) - Epoch).TotalMilliseconds / unitMs
                    : ttlMs / unitMs;

                // TTL units round down, but a live short expiration is never reported as already gone.
                if (value <= 0) value = 1;
                // Example: ttlMs 400 under a seconds command gives 400/1000 = 0, which is reported
                // as 1.
                writer.WriteInteger(value);
            }
            return RespCommandOutcome.Continue;
        }

        // ---- HPERSIST ----
        public static RespCommandOutcome Persist(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            RespCacheGateway gateway)
        {
            // Codes per field: -2 when missing, -1 when the key has no TTL, 1 when the TTL is
            // removed, and 0 when the request does not name every field.
            if (request.ArgCount < 3)
                return WrongArgs(writer, "hpersist");

            string key = Text(request.GetArg(0));

            int at = 1;
            List<string> fields = ReadFields(request, ref at, writer);
            if (fields == null)
                return RespCommandOutcome.Continue;

            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);

                WriteAll(writer, fields.Count, NoSuchKeyOrField);
                return RespCommandOutcome.Continue;
            }

            using (dt.Lock(key))
            {
                HashSet<string> current = FieldNames(dt, key);
                bool coversWholeHash = CoversEveryField(fields, current);
                // Read under the lock, so the -1 and 1 outcomes reflect the TTL at the moment of
                // the change.
                bool hasExpiry = dt.GetTtlMilliseconds(key) >= 0;
                var outcomes = new long[fields.Count];

                for (int i = 0; i < fields.Count; i++)
                {
                    if (!current.Contains(fields[i]))
                        outcomes[i] = NoSuchKeyOrField;
                    else if (!hasExpiry)
                        outcomes[i] = NoExpiry;
                    else
                        outcomes[i] = coversWholeHash ? Applied : ConditionNotMet;
                }

                // Only a change to every field alters the hash as a whole.
                if (coversWholeHash && hasExpiry)
                    gateway.ReplaceExpiration(key, null);

                writer.WriteArrayHeader(outcomes.Length);
                foreach (long o in outcomes)
                    writer.WriteInteger(o);
            }
            return RespCommandOutcome.Continue;
        }

        // ---- HGETEX ----
        public static RespCommandOutcome GetEx(RespRequest request, RespWriter writer, RespDataTypeGateway dt,
            RespCacheGateway gateway)
        {
            // Argument 0 is the key, so option parsing starts at 1. An option token with nothing
            // after it is not consumed and later fails as a missing FIELDS keyword.
            if (request.ArgCount < 3)
                return WrongArgs(writer, "hgetex");

            int at = 1;
            long unitMs = 1;       // deadlines are in milliseconds
            long when = 0;
            bool hasOption = false;
            bool absolute = false;
            bool persist = false;

            // Only one option is consumed, and EX, PX, EXAT and PXAT each read the integer after
            // them.
            if (request.ArgEquals(at, "EX") && at + 1 < request.ArgCount)
            {
                unitMs = 1000;
                hasOption = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "PX") && at + 1 < request.ArgCount)
            {
                unitMs = 1;
                hasOption = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "EXAT") && at + 1 < request.ArgCount)
            {
                unitMs = 1000;
                hasOption = true;
                absolute = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "PXAT") && at + 1 < request.ArgCount)
            {
                unitMs = 1;
                hasOption = true;
                absolute = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "PERSIST"))
            {
                // PERSIST takes no value; it removes the key's expiration when the fields cover
                // the hash.
                persist = true;
                at++;
            }

            string key = Text(request.GetArg(0));

            List<string> fields = ReadFields(request, ref at, writer);
            if (fields == null)
                return RespCommandOutcome.Continue;

            // A missing key answers one null per requested field, not integer codes.
            if (!dt.Exists(key, DistributedDataType.Dictionary, out bool wrongType))
            {
                if (wrongType)
                    return WrongType(writer);

                writer.WriteArrayHeader(fields.Count);
                for (int i = 0; i < fields.Count; i++)
                    writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            using (dt.Lock(key))
            {
                HashSet<string> present = FieldNames(dt, key);
                bool coversWholeHash = CoversEveryField(fields, present);
                // Values come back positionally and are paired with the requested names in order;
                // any surplus beyond the field count is ignored.
                IEnumerable<Common.JSON.ExtendedJsonValueBase> raw = dt.HashGet(key, fields);

                // Ordinal keys, so a repeated field name maps to a single entry, and the reply
                // repeats its value for each occurrence.
                var values = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                int fieldIndex = 0;
                if (raw != null)
                    foreach (Common.JSON.ExtendedJsonValueBase value in raw)
                    {
                        if (fieldIndex < fields.Count)
                            values[fields[fieldIndex]] = RespValueCodec.FromRaw(value);
                        fieldIndex++;
                    }

                // Values are captured before any expiration change, so the reply still returns
                // them even when the key is deleted just below.
                if (coversWholeHash)
                {
                    if (persist)
                    {
                        gateway.ReplaceExpiration(key, null);
                    }
                    else if (hasOption)
                    {
                        DateTime deadline = absolute
                            ? Epoch.AddMilliseconds(when * unitMs)
                            : DateTime.UtcNow.AddMilliseconds(when * unitMs);
                        // A past or present deadline deletes the whole key, as in Expire.
                        if (deadline <= DateTime.UtcNow)
                            dt.DeleteKey(key);
                        else
                            dt.SetTtlMilliseconds(key, (long)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    }
                }

                writer.WriteArrayHeader(fields.Count);
                foreach (string field in fields)
                {
                    // A name not in the hash, or with no decoded bytes, is answered with a null.
                    if (!present.Contains(field) || !values.TryGetValue(field, out byte[] bytes) || bytes == null)
                    {
                        writer.WriteNull();
                        continue;
                    }
                    writer.WriteBulkString(bytes);
                }
            }
            return RespCommandOutcome.Continue;
        }

        // ---- HSETEX ----
        public static RespCommandOutcome SetEx(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            // Syntax: key, then an optional FNX/FXX, an optional expiry option, then FIELDS or FVS
            // with a count and name-value pairs.
            if (request.ArgCount < 4)
                return WrongArgs(writer, "hsetex");

            string key = Text(request.GetArg(0));

            int at = 1;
            bool requireAbsent = false;
            bool requirePresent = false;
            if (request.ArgEquals(at, "FNX")) { requireAbsent = true; at++; }
            else if (request.ArgEquals(at, "FXX")) { requirePresent = true; at++; }

            long unitMs = 1;          // deadlines are in milliseconds
            long when = 0;
            bool hasOption = false;
            bool absolute = false;
            bool keepTtl = false;
            if (request.ArgEquals(at, "EX") && at + 1 < request.ArgCount)
            {
                unitMs = 1000;
                hasOption = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "PX") && at + 1 < request.ArgCount)
            {
                unitMs = 1;
                hasOption = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "EXAT") && at + 1 < request.ArgCount)
            {
                unitMs = 1000;
                hasOption = true;
                absolute = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "PXAT") && at + 1 < request.ArgCount)
            {
                unitMs = 1;
                hasOption = true;
                absolute = true;
                at++;
                if (!TryLong(request.GetArg(at++), out when)) return NotAnInteger(writer);
            }
            else if (request.ArgEquals(at, "KEEPTTL"))
            {
                keepTtl = true;
                at++;
            }

            // Either keyword is accepted, and a count must follow it.
            if ((!request.ArgEquals(at, "FIELDS") && !request.ArgEquals(at, "FVS")) || at + 1 >= request.ArgCount)
                return SyntaxError(writer);
            at++;

            if (!TryLong(request.GetArg(at++), out long fieldCount) || fieldCount <= 0)
                return SyntaxError(writer);

            // Exact fit required. Example: "k EX 10 FIELDS 2 a 1 b 2" leaves at at 5, and 5 + 2*2
            // = 9 equals ArgCount.
            if (at + fieldCount * 2 != request.ArgCount)
                return SyntaxError(writer);

            // A repeated name keeps its last value in the dictionary, while order keeps every
            // occurrence for the checks below.
            var fields = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var order = new List<string>((int)fieldCount);
            for (long i = 0; i < fieldCount; i++)
            {
                string name = Text(request.GetArg(at++));
                // A null argument is stored as an empty value.
                byte[] value = request.GetArg(at++) ?? new byte[0];
                order.Add(name);
                fields[name] = value;
            }

            // A false result from Ensure is reported as WRONGTYPE before any lock is taken.
            if (!dt.Ensure(key, DistributedDataType.Dictionary))
                return WrongType(writer);

            using (dt.Lock(key))
            {
                HashSet<string> current = FieldNames(dt, key);

                // The existence conditions apply to the whole batch: a single clash
                // rejects every field, and nothing is written.
                if (requireAbsent)
                {
                    foreach (string f in order)
                        if (current.Contains(f))
                        {
                            // A single clash answers 0 and leaves the hash unchanged.
                            writer.WriteInteger(0);
                            return RespCommandOutcome.Continue;
                        }
                }
                else if (requirePresent)
                {
                    foreach (string f in order)
                        if (!current.Contains(f))
                        {
                            writer.WriteInteger(0);
                            return RespCommandOutcome.Continue;
                        }
                }

                // Fields are written before the expiration step; without an expiry option, the TTL
                // is not touched here.
                dt.HashSet(key, fields);

                if (hasOption)
                {
                    // Names are reread after the write, so older fields not named in the request
                    // block the TTL. Example: with hash {a,b}, "EX 10 FIELDS 1 a x" writes a,
                    // leaves the TTL unchanged and still replies 1.
                    HashSet<string> merged = FieldNames(dt, key);
                    if (CoversEveryField(order, merged))
                    {
                        DateTime deadline = absolute
                            ? Epoch.AddMilliseconds(when * unitMs)
                            : DateTime.UtcNow.AddMilliseconds(when * unitMs);
                        if (deadline <= DateTime.UtcNow)
                            dt.DeleteKey(key);
                        else
                            dt.SetTtlMilliseconds(key, (long)(deadline - DateTime.UtcNow).TotalMilliseconds);
                    }
                }
            }

            // Replies 1 whenever the fields were written, whether or not the TTL changed.
            writer.WriteInteger(1);
            return RespCommandOutcome.Continue;
        }

        // ---- shared request handling ----

        /// <summary>
        /// Reads the 'FIELDS numfields field [field ...]' block shared by every command here,
        /// leaving 'at' past the last field. Returns null when the block is malformed.
        /// </summary>
        private static List<string> ReadFields(RespRequest request, ref int at, RespWriter writer)
        {
            // Example: "k FIELDS 2 a b" with at 1 reads the count at 2, moves at to 3, and passes
            // because 3 + 2 equals ArgCount 5.
            if (!request.ArgEquals(at, "FIELDS") || at + 1 >= request.ArgCount)
            {
                writer.WriteError("ERR Mandatory keyword FIELDS is missing or not at the right position");
                return null;
            }

            at++;
            if (!TryLong(request.GetArg(at++), out long numFields) || numFields <= 0)
            {
                writer.WriteError("ERR Parameter `numFields` should be greater than 0");
                return null;
            }

            // Any count other than the exact number of remaining arguments is rejected, including
            // trailing extra tokens.
            if (at + numFields != request.ArgCount)
            {
                writer.WriteError("ERR Parameter `numFields` is more than number of arguments");
                return null;
            }

            // The count has already passed the exact-fit check against ArgCount, so it fits in an
            // int.
            var fields = new List<string>((int)numFields);
            for (long i = 0; i < numFields; i++)
                fields.Add(Text(request.GetArg(at++)));

            return fields;
        }

        /// <summary>
        /// Collects the current field names of the hash with ordinal comparison, matching the
        /// comparison used for requested names.
        /// </summary>
        private static HashSet<string> FieldNames(RespDataTypeGateway dt, string key)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (System.Collections.Generic.KeyValuePair<string, Common.JSON.ExtendedJsonValueBase> pair in dt.AllPairs(key))
                names.Add(pair.Key);
            return names;
        }

        /// <summary>
        /// An expiration only matters when it reaches every field of the hash, because it has to be
        /// applied to the hash object as a whole and takes every field with it when it lapses.
        /// </summary>
        private static bool CoversEveryField(IList<string> requested, HashSet<string> present)
        {
            // Coverage goes one way only: every present field must be requested, while requested
            // names absent from the hash do not matter, so an empty hash is covered by any
            // request.
            var requestedSet = new HashSet<string>(requested, StringComparer.Ordinal);
            foreach (string field in present)
                if (!requestedSet.Contains(field))
                    return false;
            return true;
        }

        /// <summary>
        /// Writes an array of count copies of one code, used to answer every field when the key is
        /// missing.
        /// </summary>
        private static void WriteAll(RespWriter writer, int count, long code)
        {
            writer.WriteArrayHeader(count);
            for (int i = 0; i < count; i++)
                writer.WriteInteger(code);
        }

        /// <summary>
        /// Only a leading sign is allowed under the invariant culture, so whitespace, decimals,
        /// thousands separators and values outside the long range all fail.
        /// </summary>
        private static bool TryLong(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
                return false;
            return long.TryParse(Encoding.UTF8.GetString(raw),
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out value);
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

        /// <summary>
        /// A null argument becomes an empty string, so it can still be compared and used as a name.
        /// </summary>
        private static string Text(byte[] value)
        {
            return value != null ? Encoding.UTF8.GetString(value) : string.Empty;
        }
    }
}
