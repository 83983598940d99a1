/*
 * Answers the RESP stream commands by turning each parsed request into calls on a RespStreamStore
 * and writing the reply through a RespWriter. Arguments are read by position with the command name
 * already removed, so argument 0 is the key or subcommand. Bad input is reported as a RESP error
 * reply rather than an exception, and every entry point returns RespCommandOutcome.Continue.
 * Consumer-group state lives in the store: XREADGROUP records pending deliveries and moves the
 * group cursor, XACK clears them, XCLAIM reassigns them, and XPENDING and XINFO report them.
 * Shared helpers parse integers, ID bounds and UTF-8 text, and write entries in one array shape.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Globalization;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Streams
{
    /// <summary>
    /// RESP stream commands (XADD / XLEN / XRANGE / XREVRANGE / XDEL / XTRIM / XREAD / XGROUP /
    /// XREADGROUP / XACK / XPENDING / XCLAIM / XINFO / XSETID), backed by <see cref="RespStreamStore"/>.
    /// 
    /// All commands run synchronously. A blocking XREAD polls the store on the calling thread
    /// until new entries arrive or its block window closes.
    /// </summary>
    internal static class RespStreamCommands
    {
        /// <summary>Poll interval a blocking XREAD waits between checks for new entries.</summary>
        private const int BlockPollMs = 25;

        /// <summary>Cap on BLOCK 0 so a "block forever" read still wakes and frees its thread eventually.</summary>
        private const int MaxBlockMs = 3600000;

        public static RespCommandOutcome XAdd(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Four arguments is the shortest valid form: key, ID and one field/value pair. Options
            // only make it longer.
            if (request.ArgCount < 4) return WrongArgs(writer, "xadd");

            string key = Text(request.GetArg(0));
            // pos walks the arguments from left to right: options first, then the ID, then the
            // field/value pairs.
            int pos = 1;
            bool noMkStream = false;
            // -1 means no MAXLEN was given. Any value of zero or more triggers a trim after the
            // append.
            int maxLen = -1;
            // Only NOMKSTREAM and MAXLEN are recognised, and the first other token ends the loop
            // and is taken as the ID. For XADD k MAXLEN 10 * f v the loop consumes MAXLEN and 10,
            // leaving pos at 3 on '*'.
            while (pos < request.ArgCount)
            {
                if (request.ArgEquals(pos, "NOMKSTREAM")) { noMkStream = true; pos++; continue; }
                if (request.ArgEquals(pos, "MAXLEN"))
                {
                    pos++;
                    // The approximate '~' and exact '=' markers are both consumed and change
                    // nothing, so the trim below is the same either way.
                    if (pos < request.ArgCount && (request.ArgEquals(pos, "~") || request.ArgEquals(pos, "="))) pos++;
                    if (pos >= request.ArgCount || !TryLong(request.GetArg(pos), out long maxLenValue) || maxLenValue < 0)
                    {
                        writer.WriteError("ERR value is not an integer or out of range");
                        return RespCommandOutcome.Continue;
                    }
                    // Values above int.MaxValue are clamped, so 5000000000 becomes 2147483647
                    // instead of wrapping in the cast.
                    maxLen = (int)Math.Min(maxLenValue, int.MaxValue);
                    pos++;
                    continue;
                }
                break; // end of trim/option section
            }

            // The options used up every argument, so no ID is left.
            if (pos >= request.ArgCount) return WrongArgs(writer, "xadd");
            string idSpec = Text(request.GetArg(pos));
            pos++;

            // What remains must be whole field/value pairs. For example, 'f v g' leaves 3 and is
            // rejected as an odd count.
            int fieldCount = request.ArgCount - pos;
            if (fieldCount <= 0 || fieldCount % 2 != 0) return WrongArgs(writer, "xadd");

            // The existence check runs only under NOMKSTREAM; without it, creating the stream is
            // left to Append. A missing key gets a null reply. When Exists fails with its out flag
            // set, the key is answered as WRONGTYPE.
            if (noMkStream && !store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            // null asks the store to generate the ID for '*'. An explicit ID is parsed with
            // sequence fallback 0, so '5' becomes 5-0.
            RespStreamId? explicitId = null;
            if (idSpec != "*")
            {
                if (!RespStreamId.TryParse(idSpec, 0, out RespStreamId parsedId))
                {
                    writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                    return RespCommandOutcome.Continue;
                }
                explicitId = parsedId;
            }

            // Pairs are taken two arguments at a time. The even-count check above guarantees that
            // pos + 1 is in range.
            var fields = new List<KeyValuePair<byte[], byte[]>>();
            for (; pos < request.ArgCount; pos += 2)
                fields.Add(new KeyValuePair<byte[], byte[]>(request.GetArg(pos), request.GetArg(pos + 1)));

            // A rejected append reports the store's own failure text, or a generic message when
            // the store gives none.
            if (!store.Append(key, explicitId, fields, out RespStreamId assigned, out string failure))
            {
                writer.WriteError(failure ?? "ERR could not append to stream");
                return RespCommandOutcome.Continue;
            }
            // Trimming runs after the append, so the new entry counts toward the limit, and a
            // stream created by this call is trimmed too.
            if (maxLen >= 0) store.Trim(key, maxLen);

            // The reply is the ID the store actually assigned. For '*' this is the only way the
            // client learns it.
            writer.WriteBulkString(assigned.ToString());
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XLen(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // XLEN takes exactly one argument, the key.
            if (request.ArgCount != 1) return WrongArgs(writer, "xlen");
            string key = Text(request.GetArg(0));
            // When Exists returns false, its out flag separates a key of another type (WRONGTYPE)
            // from a missing key, which answers 0 as an empty stream.
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }
            writer.WriteInteger(store.Length(key));
            return RespCommandOutcome.Continue;
        }

        /// <summary>XRANGE key start end [COUNT n] (reverse=false) / XREVRANGE key end start [COUNT n] (reverse=true).</summary>
        public static RespCommandOutcome XRange(RespRequest request, Protocol.RespWriter writer, RespStreamStore store, bool reverse)
        {
            // The command name is used only in the wrong-arguments message.
            string command = reverse ? "xrevrange" : "xrange";
            if (request.ArgCount < 3) return WrongArgs(writer, command);

            string key = Text(request.GetArg(0));
            // XRANGE: start then end. XREVRANGE: end then start.
            string lowerText = Text(request.GetArg(reverse ? 2 : 1));
            string upperText = Text(request.GetArg(reverse ? 1 : 2));

            // Both bounds are parsed before the key is looked up, so a bad bound is reported even
            // for a missing stream. The start bound defaults its sequence to 0 and the end bound
            // to long.MaxValue, so XRANGE k 5 5 covers every entry in millisecond 5.
            if (!ParseBound(lowerText, isStart: true, out RespStreamId lower) ||
                !ParseBound(upperText, isStart: false, out RespStreamId upper))
            {
                writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                return RespCommandOutcome.Continue;
            }

            int count = 0;
            // COUNT is recognised only at position 3, with its value at 4. Other trailing
            // arguments are not examined.
            if (request.ArgCount >= 5 && request.ArgEquals(3, "COUNT"))
            {
                if (!TryLong(request.GetArg(4), out long countValue) || countValue < 0)
                {
                    writer.WriteError("ERR value is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }
                count = (int)Math.Min(countValue, int.MaxValue);
            }

            // A missing key replies with an empty array, not a null.
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteEmptyArray();
                return RespCommandOutcome.Continue;
            }

            // For XREVRANGE the walk runs downward (start = the upper bound, end = the lower bound),
            // so COUNT must limit the entries collected there, not the tail of an ascending walk.
            // Ascending walks pass COUNT; descending walks collect all then trim the head.
            List<RespStreamEntry> entries = store.Range(key, lower, upper, reverse ? 0 : count);
            // Example: with entries 1-0 to 5-0, XREVRANGE k + - COUNT 2 gets all five ascending
            // from the store. Reversing gives 5,4,3,2,1, and the head trim keeps 5-0 and 4-0.
            if (reverse)
            {
                entries.Reverse();
                if (count > 0 && entries.Count > count) entries = entries.GetRange(0, count);
            }
            WriteEntries(writer, entries);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XDel(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Needs the key and at least one ID.
            if (request.ArgCount < 2) return WrongArgs(writer, "xdel");
            string key = Text(request.GetArg(0));
            // The key is checked before any ID is parsed, so a missing stream replies 0 even when
            // the IDs are malformed.
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            var ids = new List<RespStreamId>();
            // Every ID is parsed before anything is deleted, so one malformed ID aborts the whole
            // command with no entries removed.
            for (int i = 1; i < request.ArgCount; i++)
            {
                if (!RespStreamId.TryParse(Text(request.GetArg(i)), 0, out RespStreamId id))
                {
                    writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                    return RespCommandOutcome.Continue;
                }
                ids.Add(id);
            }
            // The reply is the count DeleteEntries returns for the parsed IDs.
            writer.WriteInteger(store.DeleteEntries(key, ids));
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XTrim(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            if (request.ArgCount < 3) return WrongArgs(writer, "xtrim");
            string key = Text(request.GetArg(0));

            // Only argument 1 is checked for the strategy keyword.
            bool isMaxLen = request.ArgEquals(1, "MAXLEN");
            bool isMinId = request.ArgEquals(1, "MINID");
            if (!isMaxLen && !isMinId)
            {
                writer.WriteError("ERR unsupported XTRIM strategy (MAXLEN and MINID are implemented)");
                return RespCommandOutcome.Continue;
            }

            int pos = 2;
            // An optional '~' or '=' is skipped, and both give the same trim. If it was the last
            // argument, as in XTRIM k MAXLEN ~, pos reaches ArgCount and the reply is a syntax
            // error.
            if (request.ArgEquals(pos, "~") || request.ArgEquals(pos, "=")) pos++;
            if (pos >= request.ArgCount)
            {
                writer.WriteError("ERR syntax error");
                return RespCommandOutcome.Continue;
            }

            long maxLenValue = 0;
            // Only the value matching the chosen strategy is filled in. The other keeps its
            // default and is never read.
            RespStreamId minId = RespStreamId.Min;
            if (isMaxLen)
            {
                if (!TryLong(request.GetArg(pos), out maxLenValue) || maxLenValue < 0)
                {
                    writer.WriteError("ERR value is not an integer or out of range");
                    return RespCommandOutcome.Continue;
                }
            }
            else if (!RespStreamId.TryParse(Text(request.GetArg(pos)), 0, out minId))
            {
                writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                return RespCommandOutcome.Continue;
            }

            // Arguments are validated before the key lookup, so a malformed threshold is an error
            // even on a missing key, which otherwise replies 0.
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            // The reply is the integer from Trim or TrimByMinId. MAXLEN is clamped to int.MaxValue
            // as in XAdd.
            writer.WriteInteger(isMaxLen ? store.Trim(key, (int)Math.Min(maxLenValue, int.MaxValue)) : store.TrimByMinId(key, minId));
            return RespCommandOutcome.Continue;
        }

        /// <summary>XREAD [COUNT n] [BLOCK ms] STREAMS key... id...; blocking polls until data arrives or the window closes.</summary>
        public static RespCommandOutcome XRead(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // 0 means no COUNT was given. It is passed unchanged to After on every poll.
            int count = 0;
            int blockMs = -1; // -1: no BLOCK (non-blocking); >=0: wait up to this many ms
            int pos = 0;
            // Options may come in any order before STREAMS. An option with no value after it, or
            // any other token, is a syntax error.
            while (pos < request.ArgCount)
            {
                if (request.ArgEquals(pos, "COUNT") && pos + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(pos + 1), out long countValue) || countValue < 0)
                    { writer.WriteError("ERR value is not an integer or out of range"); return RespCommandOutcome.Continue; }
                    count = (int)Math.Min(countValue, int.MaxValue);
                    pos += 2;
                }
                else if (request.ArgEquals(pos, "BLOCK") && pos + 1 < request.ArgCount)
                {
                    // Negative or non-numeric timeouts are rejected. BLOCK 5000 waits up to 5000
                    // ms, while BLOCK 7200000 is cut to MaxBlockMs, which is one hour.
                    if (!TryLong(request.GetArg(pos + 1), out long blockValue) || blockValue < 0)
                    { writer.WriteError("ERR timeout is not an integer or out of range"); return RespCommandOutcome.Continue; }
                    // BLOCK 0 means "block forever" in Redis; cap it so the wait loop still terminates.
                    blockMs = blockValue == 0 ? MaxBlockMs : (int)Math.Min(blockValue, MaxBlockMs);
                    pos += 2;
                }
                else if (request.ArgEquals(pos, "STREAMS"))
                {
                    pos++;
                    break;
                }
                else
                {
                    writer.WriteError("ERR syntax error");
                    return RespCommandOutcome.Continue;
                }
            }

            // After STREAMS the remaining arguments are N keys followed by N IDs. If the loop
            // ended without seeing STREAMS, rest is 0 and this error is written.
            int rest = request.ArgCount - pos;
            if (rest <= 0 || rest % 2 != 0)
            {
                writer.WriteError("ERR Unbalanced XREAD list of streams: for each stream key an ID or '$' must be specified");
                return RespCommandOutcome.Continue;
            }

            // Example: STREAMS a b 0 $ gives rest 4 and streamKeys 2. Key i is at pos + i and its
            // ID at pos + 2 + i.
            int streamKeys = rest / 2;
            var resolvedKeys = new List<string>();
            var resolvedIds = new List<RespStreamId>();
            // Each key's starting ID is fixed here once and reused unchanged by every poll below.
            for (int i = 0; i < streamKeys; i++)
            {
                string key = Text(request.GetArg(pos + i));
                string idText = Text(request.GetArg(pos + streamKeys + i));
                RespStreamId afterId;
                if (idText == "$")
                {
                    afterId = store.LastId(key); // only entries appended after the call starts
                }
                else if (!RespStreamId.TryParse(idText, 0, out afterId))
                {
                    writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                    return RespCommandOutcome.Continue;
                }
                resolvedKeys.Add(key);
                resolvedIds.Add(afterId);
            }

            // The deadline is in TickCount milliseconds. For a non-blocking read it is simply now,
            // and the blockMs check below ends the loop anyway.
            int deadline = Environment.TickCount + Math.Max(0, blockMs);
            while (true)
            {
                // Results are rebuilt from scratch on each poll. A stream with nothing after its
                // ID is left out of the reply.
                var results = new List<KeyValuePair<string, List<RespStreamEntry>>>();
                for (int i = 0; i < resolvedKeys.Count; i++)
                {
                    List<RespStreamEntry> entries = store.After(resolvedKeys[i], resolvedIds[i], count);
                    if (entries.Count > 0)
                        results.Add(new KeyValuePair<string, List<RespStreamEntry>>(resolvedKeys[i], entries));
                }

                // The reply is an array of [key, entries] pairs in the order the keys were given,
                // holding only the streams that had data.
                if (results.Count > 0)
                {
                    writer.WriteArrayHeader(results.Count);
                    foreach (KeyValuePair<string, List<RespStreamEntry>> result in results)
                    {
                        writer.WriteArrayHeader(2);
                        writer.WriteBulkString(result.Key);
                        WriteEntries(writer, result.Value);
                    }
                    return RespCommandOutcome.Continue;
                }

                // Non-blocking read, or the block window has closed with nothing new: null reply.
                if (blockMs < 0 || Environment.TickCount >= deadline) break;
                // Sleeping between polls keeps the thread from spinning. A new entry is noticed up
                // to BlockPollMs after it arrives.
                Thread.Sleep(BlockPollMs);
            }
            // A null reply, not an empty array, signals that no stream had new entries.
            writer.WriteNull();
            return RespCommandOutcome.Continue;
        }


        /// <summary>
        /// Writes the matching error and returns true when the key cannot be used, so each XGROUP
        /// subcommand can return at once. False means the stream exists and nothing was written.
        /// The wrong-type flag is checked before existence.
        /// </summary>
        private static bool MissingStream(RespStreamStore store, string key, Protocol.RespWriter writer)
        {
            bool exists = store.Exists(key, out bool wrongType);
            if (wrongType) { writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value"); return true; }
            if (!exists) { writer.WriteError("ERR The XGROUP subcommand requires the key to exist. Note that for CREATE you may want to use the MKSTREAM option to create an empty stream automatically."); return true; }
            return false;
        }

        public static RespCommandOutcome XGroup(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            if (request.ArgCount < 1) return WrongArgs(writer, "xgroup");
            // Subcommands are matched on argument 0, so in every branch the key is argument 1 and
            // the group is argument 2.
            if (request.ArgEquals(0, "CREATE"))
            {
                if (request.ArgCount < 4) return WrongArgs(writer, "xgroup");
                string key = Text(request.GetArg(1));
                string group = Text(request.GetArg(2));
                string idSpec = Text(request.GetArg(3));
                // MKSTREAM is recognised only as the fifth argument.
                bool mkstream = request.ArgCount > 4 && request.ArgEquals(4, "MKSTREAM");
                bool wrongType;
                // The order matters: type check, then existence, then optional creation. This way
                // '$' below is always resolved against a stream that exists.
                bool exists = store.Exists(key, out wrongType);
                if (wrongType) return WrongType(writer);
                if (!exists && !mkstream) { writer.WriteError("ERR The XGROUP subcommand requires the key to exist. Note that for CREATE you may want to use the MKSTREAM option to create an empty stream automatically."); return RespCommandOutcome.Continue; }
                if (!exists && !store.EnsureStream(key)) { writer.WriteError("ERR could not create the stream"); return RespCommandOutcome.Continue; }
                RespStreamId groupCursor;
                // '$' starts the group at the stream's current last ID, so '>' reads deliver only
                // entries added after that.
                if (idSpec == "$") groupCursor = store.LastId(key);
                else if (!RespStreamId.TryParse(idSpec, 0, out groupCursor)) { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
                // An existing group is never overwritten; a second CREATE with the same name gets
                // BUSYGROUP.
                if (store.GroupExists(key, group)) { writer.WriteError("BUSYGROUP Consumer Group name already exists"); return RespCommandOutcome.Continue; }
                store.GroupCreate(key, group, groupCursor);
                writer.WriteSimpleString("OK");
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "DESTROY"))
            {
                if (request.ArgCount < 3) return WrongArgs(writer, "xgroup");
                string key = Text(request.GetArg(1)); string group = Text(request.GetArg(2));
                if (MissingStream(store, key, writer)) return RespCommandOutcome.Continue;
                // Replies 1 when GroupDestroy returns true and 0 otherwise.
                writer.WriteInteger(store.GroupDestroy(key, group) ? 1 : 0);
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "CREATECONSUMER"))
            {
                // CREATECONSUMER and DELCONSUMER need exactly key, group and consumer.
                if (request.ArgCount != 4) return WrongArgs(writer, "xgroup");
                string key = Text(request.GetArg(1)); string group = Text(request.GetArg(2)); string consumer = Text(request.GetArg(3));
                if (MissingStream(store, key, writer)) return RespCommandOutcome.Continue;
                if (!store.GroupExists(key, group)) return NoGroup(writer, key, group);
                // The boolean from ConsumerCreate is sent as 1 or 0.
                writer.WriteInteger(store.ConsumerCreate(key, group, consumer) ? 1 : 0);
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "DELCONSUMER"))
            {
                if (request.ArgCount != 4) return WrongArgs(writer, "xgroup");
                string key = Text(request.GetArg(1)); string group = Text(request.GetArg(2)); string consumer = Text(request.GetArg(3));
                if (MissingStream(store, key, writer)) return RespCommandOutcome.Continue;
                if (!store.GroupExists(key, group)) return NoGroup(writer, key, group);
                // The reply is the integer ConsumerDelete returns.
                writer.WriteInteger(store.ConsumerDelete(key, group, consumer));
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "SETID"))
            {
                if (request.ArgCount < 4) return WrongArgs(writer, "xgroup");
                string key = Text(request.GetArg(1)); string group = Text(request.GetArg(2)); string idSpec = Text(request.GetArg(3));
                if (MissingStream(store, key, writer)) return RespCommandOutcome.Continue;
                if (!store.GroupExists(key, group)) return NoGroup(writer, key, group);
                RespStreamId cursor;
                // SETID resolves '$' the same way CREATE does, then replaces the existing group's
                // cursor.
                if (idSpec == "$") cursor = store.LastId(key);
                else if (!RespStreamId.TryParse(idSpec, 0, out cursor)) { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
                store.SetGroupCursor(key, group, cursor);
                writer.WriteSimpleString("OK");
                return RespCommandOutcome.Continue;
            }
            // Reached for any unrecognised subcommand.
            writer.WriteError("ERR Unknown XGROUP subcommand or wrong number of arguments");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome NoGroup(Protocol.RespWriter writer, string key, string group)
        {
            // The message names both the group and the key, matching the NOGROUP text that
            // XReadGroup, XPending and XClaim build inline.
            writer.WriteError("NOGROUP No such consumer group '" + group + "' for key name '" + key + "'");
            return RespCommandOutcome.Continue;
        }

        /// <summary>XREADGROUP GROUP group consumer [COUNT n] [BLOCK ms] [NOACK] STREAMS key... id...</summary>
        public static RespCommandOutcome XReadGroup(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Six arguments is the minimum: GROUP, group, consumer, STREAMS, one key and one ID.
            if (request.ArgCount < 6 || !request.ArgEquals(0, "GROUP"))
                return WrongArgs(writer, "xreadgroup");
            string group = Text(request.GetArg(1));
            string consumer = Text(request.GetArg(2));
            // Options start after the consumer name. count and blockMs follow the same conventions
            // as in XRead.
            int pos = 3; int count = 0; int blockMs = -1;
            while (pos < request.ArgCount)
            {
                if (request.ArgEquals(pos, "COUNT") && pos + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(pos + 1), out long countValue) || countValue < 0) { writer.WriteError("ERR value is not an integer or out of range"); return RespCommandOutcome.Continue; }
                    count = (int)Math.Min(countValue, int.MaxValue); pos += 2;
                }
                else if (request.ArgEquals(pos, "NOACK")) { pos += 1; }
                else if (request.ArgEquals(pos, "BLOCK") && pos + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(pos + 1), out long blockValue) || blockValue < 0) { writer.WriteError("ERR timeout is not an integer or out of range"); return RespCommandOutcome.Continue; }
                    blockMs = blockValue == 0 ? MaxBlockMs : (int)Math.Min(blockValue, MaxBlockMs); pos += 2;
                }
                else if (request.ArgEquals(pos, "STREAMS")) { pos++; break; }
                else { writer.WriteError("ERR syntax error"); return RespCommandOutcome.Continue; }
            }
            int rest = request.ArgCount - pos;
            // If STREAMS was never seen, rest is 0 and this error is written. An odd count means
            // the keys and IDs do not pair up.
            if (rest <= 0 || rest % 2 != 0) { writer.WriteError("ERR Unbalanced XREADGROUP list of streams"); return RespCommandOutcome.Continue; }
            int streamKeys = rest / 2;
            // As in XRead, the deadline is in TickCount milliseconds and equals now for a
            // non-blocking call.
            int deadline = Environment.TickCount + Math.Max(0, blockMs);
        poll:
            var results = new List<KeyValuePair<string, List<RespStreamEntry>>>();
            // Each pass re-reads keys and IDs from the request and rebuilds the results, because
            // the goto below jumps back to the poll label.
            for (int i = 0; i < streamKeys; i++)
            {
                string key = Text(request.GetArg(pos + i));
                string idText = Text(request.GetArg(pos + streamKeys + i));
                // The group is checked per key on every pass. A key without the group ends the
                // command with NOGROUP.
                if (!store.GroupExists(key, group)) { writer.WriteError("NOGROUP No such consumer group '" + group + "' for key name '" + key + "'"); return RespCommandOutcome.Continue; }
                // Every pass marks the consumer as seen on each listed stream before any entries
                // are read.
                store.ConsumerSeen(key, group, consumer);
                if (idText == ">")
                {
                    // '>' delivers entries after the group cursor. Each one becomes pending for
                    // this consumer, then the cursor moves to the last one. Example: with cursor
                    // 3-0, entries 4-0 and 5-0, and no COUNT, both become pending and the cursor
                    // becomes 5-0.
                    RespStreamId cursor = store.GroupCursor(key, group);
                    List<RespStreamEntry> entries = store.After(key, cursor, count);
                    if (entries.Count > 0)
                    {
                        foreach (RespStreamEntry entry in entries) store.AddPending(key, group, entry.Id, consumer);
                        store.SetGroupCursor(key, group, entries[entries.Count - 1].Id);
                        results.Add(new KeyValuePair<string, List<RespStreamEntry>>(key, entries));
                    }
                }
                else
                {
                    // Any other ID replays history instead of reading new data. It collects this
                    // consumer's pending IDs greater than the given ID, stopping at COUNT when one
                    // was set.
                    RespStreamId cursor;
                    if (!RespStreamId.TryParse(idText, 0, out cursor)) { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
                    // Re-read this consumer's own pending entries after the cursor.
                    var ids = new List<RespStreamId>();
                    foreach (RespPendingEntry p in store.Pending(key, group))
                    {
                        if (p.Consumer != consumer) continue;
                        if (p.Id.CompareTo(cursor) <= 0) continue;
                        ids.Add(p.Id);
                        if (count > 0 && ids.Count >= count) break;
                    }
                    // The pending IDs are matched against the full entry list. The result is
                    // therefore in stream order, and a pending ID whose entry is no longer in the
                    // stream contributes nothing.
                    var entries = new List<RespStreamEntry>();
                    foreach (RespStreamEntry entry in store.All(key))
                        foreach (RespStreamId id in ids) if (entry.Id.CompareTo(id) == 0) { entries.Add(entry); break; }
                    // This branch adds a result even when it is empty, so a request with any
                    // explicit ID never waits and always replies with an array.
                    results.Add(new KeyValuePair<string, List<RespStreamEntry>>(key, entries));
                }
            }
            // A blocking call retries only when no stream produced a result and the window is
            // still open. The goto restarts the whole pass.
            if (results.Count == 0 && blockMs >= 0 && Environment.TickCount < deadline) { Thread.Sleep(BlockPollMs); goto poll; }
            if (results.Count == 0) { writer.WriteNull(); return RespCommandOutcome.Continue; }
            writer.WriteArrayHeader(results.Count);
            foreach (KeyValuePair<string, List<RespStreamEntry>> result in results)
            {
                writer.WriteArrayHeader(2);
                writer.WriteBulkString(result.Key);
                WriteEntries(writer, result.Value);
            }
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XAck(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Needs the key, the group and at least one ID.
            if (request.ArgCount < 3) return WrongArgs(writer, "xack");
            string key = Text(request.GetArg(0)); string group = Text(request.GetArg(1));
            int acked = 0;
            // IDs are parsed and acknowledged one at a time. Any IDs before a malformed one have
            // already been acknowledged when the error is written.
            for (int i = 2; i < request.ArgCount; i++)
            {
                if (!RespStreamId.TryParse(Text(request.GetArg(i)), 0, out RespStreamId id)) { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
                if (store.AckPending(key, group, id)) acked++;
            }
            // The reply counts only the IDs for which AckPending returned true.
            writer.WriteInteger(acked);
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XPending(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "xpending");
            string key = Text(request.GetArg(0)); string group = Text(request.GetArg(1));
            // Both the summary form and the range form require the group to exist.
            if (!store.GroupExists(key, group)) { writer.WriteError("NOGROUP No such consumer group '" + group + "' for key name '" + key + "'"); return RespCommandOutcome.Continue; }
            List<RespPendingEntry> all = store.Pending(key, group);
            // Exactly key and group selects the summary form; more arguments select the range
            // form.
            if (request.ArgCount == 2)
            {
                // Summary form: [count, min-id, max-id, [[consumer, pending-count], ...]]
                writer.WriteArrayHeader(4);
                writer.WriteInteger(all.Count);
                // With nothing pending, the three remaining slots of the 4-element array are
                // filled with nulls.
                if (all.Count == 0) { writer.WriteNull(); writer.WriteNull(); writer.WriteNull(); return RespCommandOutcome.Continue; }
                // The first and last pending records are reported as the minimum and maximum IDs,
                // which depends on Pending returning them in ID order.
                writer.WriteBulkString(all[0].Id.ToString());
                writer.WriteBulkString(all[all.Count - 1].Id.ToString());
                var perConsumer = new List<KeyValuePair<string, int>>();
                // Per-consumer counts are built by linear search and keep consumers in first-seen
                // order. For example, owners a, b, a give [a,2] and [b,1].
                foreach (RespPendingEntry p in all)
                {
                    int index = -1;
                    for (int i = 0; i < perConsumer.Count; i++) if (perConsumer[i].Key == p.Consumer) { index = i; break; }
                    if (index < 0) perConsumer.Add(new KeyValuePair<string, int>(p.Consumer, 1));
                    else perConsumer[index] = new KeyValuePair<string, int>(p.Consumer, perConsumer[index].Value + 1);
                }
                writer.WriteArrayHeader(perConsumer.Count);
                foreach (KeyValuePair<string, int> pc in perConsumer)
                {
                    writer.WriteArrayHeader(2);
                    writer.WriteBulkString(pc.Key);
                    // In this summary the counts are sent as bulk strings, not integers.
                    writer.WriteBulkString(pc.Value.ToString(CultureInfo.InvariantCulture));
                }
                return RespCommandOutcome.Continue;
            }
            // Range form: start end count [consumer]
            if (request.ArgCount < 5) return WrongArgs(writer, "xpending");
            // Bounds follow the same rules as XRANGE, including '(' for an exclusive bound.
            if (!ParseBound(Text(request.GetArg(2)), true, out RespStreamId start) || !ParseBound(Text(request.GetArg(3)), false, out RespStreamId end))
            { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
            if (!TryLong(request.GetArg(4), out long count) || count < 0) { writer.WriteError("ERR value is not an integer or out of range"); return RespCommandOutcome.Continue; }
            string consumerFilter = request.ArgCount > 5 ? Text(request.GetArg(5)) : null;
            var rows = new List<RespPendingEntry>();
            foreach (RespPendingEntry p in all)
            {
                // Records outside the inclusive bounds, or owned by a consumer other than the
                // filter, are skipped. The loop stops once the row count reaches count.
                if (p.Id.CompareTo(start) < 0 || p.Id.CompareTo(end) > 0) continue;
                if (consumerFilter != null && p.Consumer != consumerFilter) continue;
                rows.Add(p);
                if (rows.Count >= count) break;
            }
            // Idle time is now minus the delivery time, clamped at 0 so that a delivery stamped
            // later than now reports 0 instead of a negative number.
            long nowMs = NowMs();
            writer.WriteArrayHeader(rows.Count);
            foreach (RespPendingEntry p in rows)
            {
                writer.WriteArrayHeader(4);
                writer.WriteBulkString(p.Id.ToString());
                writer.WriteBulkString(p.Consumer ?? string.Empty);
                writer.WriteInteger(Math.Max(0L, nowMs - p.DeliveredMs));
                writer.WriteInteger(1);
            }
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XClaim(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Needs the key, group, consumer, min-idle-time and at least one ID.
            if (request.ArgCount < 5) return WrongArgs(writer, "xclaim");
            string key = Text(request.GetArg(0)); string group = Text(request.GetArg(1)); string consumer = Text(request.GetArg(2));
            if (!TryLong(request.GetArg(3), out long minIdle) || minIdle < 0) { writer.WriteError("ERR Invalid min-idle-time argument for XCLAIM"); return RespCommandOutcome.Continue; }
            if (!store.GroupExists(key, group)) { writer.WriteError("NOGROUP No such consumer group '" + group + "' for key name '" + key + "'"); return RespCommandOutcome.Continue; }
            var ids = new List<RespStreamId>();
            bool justId = false;
            // From position 4 onward, IDs are mixed with options. IDLE, TIME, RETRYCOUNT and
            // LASTID also consume their value so it is not parsed as an ID. FORCE and JUSTID are
            // flags with no value.
            for (int i = 4; i < request.ArgCount; i++)
            {
                if (request.ArgEquals(i, "JUSTID")) { justId = true; continue; }
                if (request.ArgEquals(i, "IDLE") || request.ArgEquals(i, "TIME") || request.ArgEquals(i, "RETRYCOUNT") || request.ArgEquals(i, "LASTID")) { i++; continue; }
                if (request.ArgEquals(i, "FORCE")) continue;
                if (!RespStreamId.TryParse(Text(request.GetArg(i)), 0, out RespStreamId id)) { writer.WriteError("ERR Invalid stream ID specified as stream command argument"); return RespCommandOutcome.Continue; }
                ids.Add(id);
            }
            // The store decides which of the listed IDs pass the min-idle test and returns the
            // ones it claimed.
            List<RespStreamId> claimed = store.Claim(key, group, consumer, ids, minIdle);
            // JUSTID replies with the claimed IDs alone, in the order Claim returned them.
            if (justId)
            {
                writer.WriteArrayHeader(claimed.Count);
                foreach (RespStreamId id in claimed) writer.WriteBulkString(id.ToString());
                return RespCommandOutcome.Continue;
            }
            // Otherwise the claimed IDs are looked up in the full stream, so entries come out in
            // stream order and a claimed ID no longer in the stream is left out.
            var rows = new List<RespStreamEntry>();
            foreach (RespStreamEntry entry in store.All(key))
                foreach (RespStreamId id in claimed) if (entry.Id.CompareTo(id) == 0) { rows.Add(entry); break; }
            WriteEntries(writer, rows);
            return RespCommandOutcome.Continue;
        }

        private static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC. XPending subtracts DeliveredMs from this
            // value.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static RespCommandOutcome XInfo(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            if (request.ArgCount < 2) return WrongArgs(writer, "xinfo");
            // Argument 0 is the subcommand and argument 1 is the key. The key is checked before
            // the subcommand is matched, so an unknown subcommand on a missing key reports the
            // missing key.
            string key = Text(request.GetArg(1));
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteError("ERR no such key");
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "STREAM"))
            {
                List<RespStreamEntry> all = store.All(key);
                // Eight items form four name/value pairs. An empty stream sends null for both
                // first-entry and last-entry.
                writer.WriteArrayHeader(8);
                writer.WriteBulkString("length"); writer.WriteInteger(all.Count);
                writer.WriteBulkString("last-generated-id"); writer.WriteBulkString(store.LastId(key).ToString());
                writer.WriteBulkString("first-entry"); if (all.Count == 0) writer.WriteNull(); else WriteEntry(writer, all[0]);
                writer.WriteBulkString("last-entry"); if (all.Count == 0) writer.WriteNull(); else WriteEntry(writer, all[all.Count - 1]);
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "GROUPS"))
            {
                // Each group is written as two name/value pairs, hence the 4-element header.
                var groups = store.Groups(key);
                writer.WriteArrayHeader(groups.Count);
                foreach (string group in groups)
                {
                    writer.WriteArrayHeader(4);
                    writer.WriteBulkString("name"); writer.WriteBulkString(group);
                    writer.WriteBulkString("last-delivered-id"); writer.WriteBulkString(store.GroupCursor(key, group).ToString());
                }
                return RespCommandOutcome.Continue;
            }
            if (request.ArgEquals(0, "CONSUMERS"))
            {
                // CONSUMERS takes the group name as argument 2 and nothing after it.
                if (request.ArgCount != 3) return WrongArgs(writer, "xinfo");
                string group = Text(request.GetArg(2));
                if (!store.GroupExists(key, group)) return NoGroup(writer, key, group);
                List<RespConsumerInfo> consumers = store.Consumers(key, group);
                writer.WriteArrayHeader(consumers.Count);
                foreach (RespConsumerInfo c in consumers)
                {
                    // Each consumer is written as three name/value pairs, hence the 6-element
                    // header.
                    writer.WriteArrayHeader(6);
                    writer.WriteBulkString("name"); writer.WriteBulkString(c.Name);
                    writer.WriteBulkString("pending"); writer.WriteInteger(c.Pending);
                    writer.WriteBulkString("idle"); writer.WriteInteger(c.IdleMilliseconds);
                }
                return RespCommandOutcome.Continue;
            }
            writer.WriteError("ERR Unknown XINFO subcommand or wrong number of arguments");
            return RespCommandOutcome.Continue;
        }

        public static RespCommandOutcome XSetId(RespRequest request, Protocol.RespWriter writer, RespStreamStore store)
        {
            // Needs the key and the new last ID.
            if (request.ArgCount < 2) return WrongArgs(writer, "xsetid");
            string key = Text(request.GetArg(0));
            // Unlike XADD, a missing key is an error here, because the stream must already exist.
            if (!store.Exists(key, out bool isStream))
            {
                if (isStream) return WrongType(writer);
                writer.WriteError("ERR The XSETID command requires the key to exist");
                return RespCommandOutcome.Continue;
            }
            if (!RespStreamId.TryParse(Text(request.GetArg(1)), 0, out RespStreamId newId))
            {
                writer.WriteError("ERR Invalid stream ID specified as stream command argument");
                return RespCommandOutcome.Continue;
            }
            // ENTRIESADDED and MAXDELETEDID each consume one value argument. Anything else, or
            // either option with no value after it, is a syntax error.
            for (int i = 2; i < request.ArgCount; i++)
            {
                if ((request.ArgEquals(i, "ENTRIESADDED") || request.ArgEquals(i, "MAXDELETEDID")) && i + 1 < request.ArgCount)
                {
                    i++; // options accepted; bookkeeping not tracked
                    continue;
                }
                writer.WriteError("ERR syntax error");
                return RespCommandOutcome.Continue;
            }
            RespStreamId current = store.LastId(key);
            // The new ID may equal the current last ID but must not go below it. For example, with
            // last ID 7-3, both 7-3 and 8-0 are accepted and 7-2 is rejected.
            if (newId.CompareTo(current) < 0)
            {
                writer.WriteError("ERR The ID specified in XSETID is smaller than the target stream top item");
                return RespCommandOutcome.Continue;
            }
            store.SetLastId(key, newId);
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>Parses an XRANGE bound: '-', '+' or [(]&lt;ms&gt;[-&lt;seq&gt;]. isStart selects the seq fallback.</summary>
        private static bool ParseBound(string text, bool isStart, out RespStreamId id)
        {
            id = RespStreamId.Min;
            // Null or empty input fails and leaves id at Min.
            if (string.IsNullOrEmpty(text)) return false;
            bool exclusive = text[0] == '(';
            string idText = exclusive ? text.Substring(1) : text;
            // The fallback fills in a missing sequence. A start of '5' becomes 5-0 and an end of
            // '5' becomes 5-long.MaxValue, so a bare millisecond value covers the whole
            // millisecond from either side.
            if (!RespStreamId.TryParse(idText, isStart ? 0L : long.MaxValue, out id)) return false;
            // An exclusive bound is shifted with Next for a start or Previous for an end, making
            // it an inclusive bound that skips the named ID.
            if (exclusive) id = isStart ? id.Next() : id.Previous();
            return true;
        }

        /// <summary>Writes an entry list as an array of [id, [field, value, ...]] per Redis.</summary>
        private static void WriteEntries(Protocol.RespWriter writer, List<RespStreamEntry> entries)
        {
            // Every entry is written through WriteEntry, so XRANGE, XREAD, XREADGROUP and XCLAIM
            // replies share one shape.
            writer.WriteArrayHeader(entries.Count);
            foreach (RespStreamEntry entry in entries) WriteEntry(writer, entry);
        }

        private static void WriteEntry(Protocol.RespWriter writer, RespStreamEntry entry)
        {
            writer.WriteArrayHeader(2);
            writer.WriteBulkString(entry.Id.ToString());
            // Field pairs are flattened, so the inner array holds twice as many items as there are
            // fields.
            writer.WriteArrayHeader(entry.Fields.Count * 2);
            foreach (KeyValuePair<byte[], byte[]> field in entry.Fields)
            {
                // A null field name or value is written as an empty bulk string, not as a null.
                writer.WriteBulkString(field.Key ?? new byte[0]);
                writer.WriteBulkString(field.Value ?? new byte[0]);
            }
        }

        /// <summary>Parses a base-10 int64 from raw ASCII count/MAXLEN bytes; false if malformed.</summary>
        private static bool TryLong(byte[] value, out long result)
        {
            result = 0;
            if (value == null || value.Length == 0) return false;
            // NumberStyles.Integer accepts surrounding whitespace and a leading sign. So ' 10 '
            // parses and '-1' returns true, which leaves callers to reject negatives. Values
            // outside the long range return false.
            return long.TryParse(Encoding.UTF8.GetString(value), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        private static RespCommandOutcome WrongType(Protocol.RespWriter writer)
        {
            writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongArgs(Protocol.RespWriter writer, string command)
        {
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// A null argument becomes an empty string, so callers never get a null key or ID text.
        /// </summary>
        private static string Text(byte[] value) { return value != null ? Encoding.UTF8.GetString(value) : string.Empty; }
    }
}
