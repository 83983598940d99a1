/*
 * Implements the RESP list commands LREM, LPOS, LINSERT, LTRIM, LMOVE/RPOPLPUSH and LMPOP over a
 * RespDataTypeGateway that stores lists in the cache. Each handler checks the argument count and
 * parses its options first, writing an error reply and returning Continue on bad input. It then
 * calls Exists to tell a missing key apart from a key of another type. Handlers that change a list
 * take the gateway's per-key lock for the read-modify-write, work from a snapshot read through
 * Items, and delete the key once the list is empty so no empty list is left behind. The private
 * helpers at the end supply parsing, byte comparison, index normalisation and the shared error
 * replies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// The remaining list commands: lrem, lpos, linsert, ltrim,
    /// lmove/rpoplpush and lmpop.
    /// </summary>
    internal static class RespListExtras
    {
        #region List element manipulation ------------------------------------

        /// <summary>
        /// LREM key count element: a positive count removes up to count matches scanning from the
        /// head, a negative count removes up to |count| matches from the tail, and zero removes
        /// every match. The reply is the number of elements removed.
        /// </summary>
        public static RespCommandOutcome LRem(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
            {
                return WrongArgs(writer, "lrem");
            }

            string key = Text(request.GetArg(0));
            // The count must parse as a signed integer; anything else gets the integer error
            // before the key is looked at.
            if (!TryLong(request.GetArg(1), out long count))
            {
                return NotAnInteger(writer);
            }

            // A null element argument is matched as an empty byte array.
            byte[] element = request.GetArg(2) ?? Array.Empty<byte>();
            // A missing key answers 0 without taking the lock, and a key of another type answers
            // WRONGTYPE.
            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                {
                    return WrongType(writer);
                }
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            int removed = 0;

            using (dt.Lock(key))
            {
                // The snapshot is read under the lock, so the indexes found in it still match the
                // stored list when the removals run.
                List<byte[]> items = Items(key, dt);
                List<int> victims = new List<int>();
                // Head scan: with count 2 on [a x a a], the victims become indexes 0 and 2 and the
                // scan stops there.
                if (count >= 0)
                {
                    for (int index = 0; index < items.Count; index++)
                    {
                        if (Same(items[index], element))
                        {
                            victims.Add(index);
                            if (count > 0 && victims.Count >= count)
                            {
                                break; // count==0 removes every match
                            }
                        }
                    }
                }
                else
                {
                    // Tail scan for |count| matches: with count -1 on [a x a], only index 2 is
                    // chosen.
                    long wanted = -count;
                    for (int index = items.Count - 1; index >= 0; index--)
                    {
                        if (Same(items[index], element))
                        {
                            victims.Add(index);
                            if (victims.Count >= wanted)
                            {
                                break;
                            }
                        }
                    }
                }

                // The tail scan adds indexes in descending order, so the list is sorted first.
                // Removing from the highest index down keeps every index that is still waiting
                // valid: victims 0, 2, 3 on [a x a a] are removed as 3, 2, 0, leaving [x].
                victims.Sort();
                for (int position = victims.Count - 1; position >= 0; position--)
                {
                    dt.ListRemoveAt(key, victims[position]);
                }
                removed = victims.Count;

                // lrem never creates a key; an emptied list is dropped
                if (dt.Count(key, DistributedDataType.List) == 0)
                {
                    dt.DeleteKey(key);
                }
            }

            writer.WriteInteger(removed);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// LPOS key element [RANK r] [COUNT n] [MAXLEN len]: the options may come in any order, and
        /// a repeated option keeps its last value. A keyword with no value after it, or an unknown
        /// word, gives a syntax error.
        /// </summary>
        public static RespCommandOutcome LPos(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount < 2)
            {
                return WrongArgs(writer, "lpos");
            }

            string key = Text(request.GetArg(0));
            byte[] element = request.GetArg(1) ?? Array.Empty<byte>();

            // By default the reply is the first match counted from the head.
            long rank = 1;
            long requestedCount = -1;     // -1: count clause absent
            long maxLen = 0;               // 0: unbounded

            for (int index = 2; index < request.ArgCount; index++)
            {
                if (request.ArgEquals(index, "RANK") && index + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(++index), out rank))
                    {
                        return NotAnInteger(writer);
                    }
                    // Rank 0 is rejected, because rank counts matches starting from 1 at either
                    // end.
                    if (rank == 0)
                    {
                        writer.WriteError("ERR RANK can't be zero. Use 1 to start searching from the first matching element, 2 from the second ... or use negative to start searching from the end.");
                        return RespCommandOutcome.Continue;
                    }
                }
                else if (request.ArgEquals(index, "COUNT") && index + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(++index), out requestedCount))
                    {
                        return NotAnInteger(writer);
                    }
                    if (requestedCount < 0)
                    {
                        writer.WriteError("ERR COUNT can't be negative");
                        return RespCommandOutcome.Continue;
                    }
                }
                else if (request.ArgEquals(index, "MAXLEN") && index + 1 < request.ArgCount)
                {
                    if (!TryLong(request.GetArg(++index), out maxLen))
                    {
                        return NotAnInteger(writer);
                    }
                    if (maxLen < 0)
                    {
                        writer.WriteError("ERR MAXLEN can't be negative");
                        return RespCommandOutcome.Continue;
                    }
                }
                else
                {
                    return SyntaxError(writer);
                }
            }

            // For a missing key the reply follows the same shape rule as a real search: null
            // without COUNT, and an empty array with COUNT.
            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                {
                    return WrongType(writer);
                }
                if (requestedCount < 0)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteEmptyArray();
                }
                return RespCommandOutcome.Continue;
            }

            List<byte[]> items = Items(key, dt);
            List<long> positions = new List<long>();
            // A negative rank scans from the tail and skips |rank|-1 matches. Rank -2 on [a b a a]
            // skips index 3 and reports 2.
            bool reverse = rank < 0;
            long toSkip = (reverse ? -rank : rank) - 1;
            long scanned = 0;

            if (!reverse)
            {
                for (int index = 0; index < items.Count; index++)
                {
                    // MAXLEN limits the number of elements compared, not the number of matches.
                    // MAXLEN 2 examines only the first two elements in the scan direction.
                    scanned++;
                    if (maxLen > 0 && scanned > maxLen)
                    {
                        break;
                    }
                    if (Same(items[index], element))
                    {
                        // The post-decrement lets a match through only after toSkip has reached
                        // zero, so rank 3 ignores the first two matches.
                        if (toSkip-- > 0)
                        {
                            continue;
                        }
                        positions.Add(index);
                        // Without COUNT the scan stops at the first reported match. COUNT 0 never
                        // stops, so every match after the rank skip is returned. COUNT n stops
                        // once n positions are collected.
                        if (requestedCount != 0 && (requestedCount > 0 && positions.Count >= requestedCount || requestedCount < 0))
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Even in a reverse scan the positions reported are head-based indexes, not
                // distances from the tail.
                for (int index = items.Count - 1; index >= 0; index--)
                {
                    scanned++;
                    if (maxLen > 0 && scanned > maxLen)
                    {
                        break;
                    }
                    if (Same(items[index], element))
                    {
                        if (toSkip-- > 0)
                        {
                            continue;
                        }
                        positions.Add(index);
                        if (requestedCount != 0 && (requestedCount > 0 && positions.Count >= requestedCount || requestedCount < 0))
                        {
                            break;
                        }
                    }
                }
            }

            // The reply shape depends only on whether COUNT was given, not on how many matches
            // were found.
            if (requestedCount < 0)
            {
                if (positions.Count == 0)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteInteger(positions[0]);
                }
                return RespCommandOutcome.Continue;
            }

            writer.WriteArrayHeader(positions.Count);
            foreach (long position in positions)
            {
                writer.WriteInteger(position);
            }
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// LINSERT key BEFORE|AFTER pivot element replies with the new length. It replies -1 when
        /// the pivot is not in the list and 0 when the key does not exist.
        /// </summary>
        public static RespCommandOutcome LInsert(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 4)
            {
                return WrongArgs(writer, "linsert");
            }

            string key = Text(request.GetArg(0));
            bool before;

            if (request.ArgEquals(1, "BEFORE"))
            {
                before = true;
            }
            else if (request.ArgEquals(1, "AFTER"))
            {
                before = false;
            }
            else
            {
                return SyntaxError(writer);
            }

            byte[] pivot = request.GetArg(2) ?? Array.Empty<byte>();
            byte[] element = request.GetArg(3) ?? Array.Empty<byte>();

            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                {
                    return WrongType(writer);
                }
                writer.WriteInteger(0);
                return RespCommandOutcome.Continue;
            }

            long length;

            using (dt.Lock(key))
            {
                List<byte[]> items = Items(key, dt);
                int position = -1;
                // Only the first occurrence of the pivot, counted from the head, is used.
                for (int index = 0; index < items.Count; index++)
                {
                    if (Same(items[index], pivot))
                    {
                        position = index;
                        break;
                    }
                }

                if (position < 0)
                {
                    // Returning here leaves the using block, so the lock is still released.
                    writer.WriteInteger(-1);
                    return RespCommandOutcome.Continue;
                }

                // For AFTER the insert goes at position+1: on [a b] with pivot a, AFTER x gives [a
                // x b], while BEFORE x gives [x a b].
                dt.ListInsertAt(key, before ? position : position + 1, element);
                // The length comes from the snapshot plus the one inserted element instead of a
                // fresh count.
                length = items.Count + 1;
            }

            writer.WriteInteger(length);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// LTRIM key start stop keeps the inclusive range start..stop, and either index may count
        /// from the end when negative. Every non-error path replies OK, including when the key is
        /// missing.
        /// </summary>
        public static RespCommandOutcome LTrim(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            if (request.ArgCount != 3)
            {
                return WrongArgs(writer, "ltrim");
            }

            string key = Text(request.GetArg(0));
            if (!TryLong(request.GetArg(1), out long start) || !TryLong(request.GetArg(2), out long stop))
            {
                return NotAnInteger(writer);
            }

            if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
            {
                if (wrongType)
                {
                    return WrongType(writer);
                }
                writer.WriteSimpleString("OK");
                return RespCommandOutcome.Continue;
            }

            using (dt.Lock(key))
            {
                int size = dt.Count(key, DistributedDataType.List);
                // Example: with size 5, start 1 and stop -2 normalise to 1 and 3. The tail removal
                // drops 1 element at index 4, the head removal drops 1 element at index 0, and
                // original indexes 1..3 remain.
                long normalisedStart = Normalise(start, size);
                long normalisedStop = Normalise(stop, size);

                // Clamping keeps out-of-range indexes inside the list: start -9 becomes 0, and
                // stop 50 on size 5 becomes 4.
                if (normalisedStart < 0)
                {
                    normalisedStart = 0;
                }
                if (normalisedStop >= size)
                {
                    normalisedStop = size - 1;
                }

                // An empty range, such as start 7 on a list of size 5 or start after stop, trims
                // everything, so the key is deleted.
                if (size == 0 || normalisedStart > normalisedStop)
                {
                    dt.DeleteKey(key);
                    writer.WriteSimpleString("OK");
                    return RespCommandOutcome.Continue;
                }

                // cut the tail first, then the head, preserving the kept run
                if (normalisedStop < size - 1)
                {
                    // The start of the tail removal is normalisedStop+1 in the original indexing,
                    // which still holds because the head has not been touched yet.
                    dt.ListRemoveRange(key, (int)(normalisedStop + 1), (int)(size - 1 - normalisedStop));
                }
                if (normalisedStart > 0)
                {
                    // The third argument is a count, so this removes the first normalisedStart
                    // elements.
                    dt.ListRemoveRange(key, 0, (int)normalisedStart);
                }

                if (dt.Count(key, DistributedDataType.List) == 0)
                {
                    dt.DeleteKey(key);
                }
            }

            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Moves one element between lists (or within one). Source must be
        /// a list; the destination must be a list or absent. A missing
        /// source yields a null reply.
        /// </summary>
        public static RespCommandOutcome LMove(RespRequest request, RespWriter writer, RespDataTypeGateway dt, bool rpopLpush)
        {
            // RPOPLPUSH source destination is LMOVE fixed to RIGHT then LEFT, so it takes two
            // arguments instead of four.
            int expected = rpopLpush ? 2 : 4;
            if (request.ArgCount != expected)
            {
                return WrongArgs(writer, rpopLpush ? "rpoplpush" : "lmove");
            }

            string source = Text(request.GetArg(0));
            string destination = Text(request.GetArg(1));
            bool takeLeft;
            bool addLeft;

            if (rpopLpush)
            {
                takeLeft = false;
                addLeft = true;
            }
            else
            {
                if (request.ArgEquals(2, "LEFT"))
                {
                    takeLeft = true;
                }
                else if (request.ArgEquals(2, "RIGHT"))
                {
                    takeLeft = false;
                }
                else
                {
                    return SyntaxError(writer);
                }

                if (request.ArgEquals(3, "LEFT"))
                {
                    addLeft = true;
                }
                else if (request.ArgEquals(3, "RIGHT"))
                {
                    addLeft = false;
                }
                else
                {
                    return SyntaxError(writer);
                }
            }

            // A missing source answers null before the destination is examined at all.
            if (!dt.Exists(source, DistributedDataType.List, out bool sourceWrongType))
            {
                if (sourceWrongType)
                {
                    return WrongType(writer);
                }
                writer.WriteNull();
                return RespCommandOutcome.Continue;
            }

            // Only the wrong-type flag matters here: a destination that does not exist is allowed
            // and is created by Ensure later.
            dt.Exists(destination, DistributedDataType.List, out bool destinationWrongType);
            if (destinationWrongType)
            {
                return WrongType(writer);
            }

            byte[] moved;

            // When source and destination are the same key, the second using receives null and
            // takes no lock, so the key is not locked twice.
            bool sameList = string.Equals(source, destination, StringComparison.Ordinal);
            // Both keys are locked in ordinal order so that two opposite moves cannot deadlock.
            bool sourceFirst = string.CompareOrdinal(source, destination) <= 0;
            using (dt.Lock(sourceFirst ? source : destination))
            using (sameList ? (IDisposable)null : dt.Lock(sourceFirst ? destination : source))
            {
                // The source is counted again under the lock instead of relying on the Exists
                // check made before locking.
                int sourceCount = dt.Count(source, DistributedDataType.List);
                if (sourceCount == 0)
                {
                    writer.WriteNull();
                    return RespCommandOutcome.Continue;
                }

                // The element is read before any change, from index 0 for LEFT or the last index
                // for RIGHT.
                int takeAt = takeLeft ? 0 : sourceCount - 1;
                moved = RespValueCodec.FromRaw(dt.ListItemAt(source, takeAt)) ?? Array.Empty<byte>();

                // materialise the destination before touching the source,
                // so a wrong type there aborts without losing the element
                if (!dt.Ensure(destination, DistributedDataType.List))
                {
                    return WrongType(writer);
                }

                // push into the destination first, then remove the source
                // element: when source and destination are the same list
                // and the move is to the opposite end the element must
                // briefly exist on both ends to round-trip (LMOVE k k
                // LEFT RIGHT on [a b c] -> [b c a]); removing an element
                // first would drop it and shift every index
                dt.ListPush(destination, new List<byte[]> { moved }, addLeft);

                // after the push the source may have shifted
                int removeAt = (sameList && addLeft)
                    ? takeAt + 1 // pushing left shifted every index up
                    : takeAt;

                // Example LMOVE k k RIGHT LEFT on [a b c]: takeAt is 2, the push gives [c a b c],
                // removeAt is 3, and the result is [c a b]. When the lists differ, the push leaves
                // the source indexes unchanged.
                dt.ListRemoveAt(source, removeAt);

                if (dt.Count(source, DistributedDataType.List) == 0)
                {
                    dt.DeleteKey(source);
                }
            }

            // RespBlockingWait is signalled for the destination only after both locks are
            // released. The reply is the moved element.
            RespBlockingWait.Signal(destination);
            writer.WriteBulkString(moved);
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// LMPOP numkeys key [key ...] LEFT|RIGHT [COUNT n]: pops up to n
        /// elements from the first existing (non-empty) list among the
        /// keys, returning its name plus the popped elements.
        /// </summary>
        public static RespCommandOutcome LMPop(RespRequest request, RespWriter writer, RespDataTypeGateway dt)
        {
            // The smallest valid form is numkeys, one key and a direction.
            if (request.ArgCount < 3)
            {
                return WrongArgs(writer, "lmpop");
            }

            // A non-integer numkeys and a zero or negative numkeys get the same error.
            if (!TryLong(request.GetArg(0), out long numKeys) || numKeys <= 0)
            {
                writer.WriteError("ERR numkeys should be greater than 0");
                return RespCommandOutcome.Continue;
            }

            // There must be room for numKeys keys plus the direction. LMPOP 3 a b LEFT has
            // ArgCount 4, and 3 > 2, so it is a syntax error.
            if (numKeys > request.ArgCount - 2)
            {
                writer.WriteError("ERR syntax error");
                return RespCommandOutcome.Continue;
            }

            List<string> keys = new List<string>((int)numKeys);
            for (int index = 1; index <= numKeys; index++)
            {
                keys.Add(Text(request.GetArg(index)));
            }

            // The direction word sits directly after the keys, at index numKeys+1.
            int position = (int)numKeys + 1;
            bool takeLeft;

            if (request.ArgEquals(position, "LEFT"))
            {
                takeLeft = true;
            }
            else if (request.ArgEquals(position, "RIGHT"))
            {
                takeLeft = false;
            }
            else
            {
                return SyntaxError(writer);
            }

            position++;

            long count = 1;
            // The only optional clause is COUNT n, and it must end the request exactly. Any extra
            // word after it is a syntax error.
            if (position < request.ArgCount)
            {
                if (!request.ArgEquals(position, "COUNT") || position + 1 >= request.ArgCount)
                {
                    return SyntaxError(writer);
                }
                if (!TryLong(request.GetArg(position + 1), out count) || count <= 0)
                {
                    writer.WriteError("ERR count should be greater than 0");
                    return RespCommandOutcome.Continue;
                }
                if (position + 2 != request.ArgCount)
                {
                    return SyntaxError(writer);
                }
            }

            // Keys are tried in order. A wrong-type key met before any non-empty list ends the
            // whole command with WRONGTYPE.
            foreach (string key in keys)
            {
                if (!dt.Exists(key, DistributedDataType.List, out bool wrongType))
                {
                    if (wrongType)
                    {
                        return WrongType(writer);
                    }
                    continue;
                }

                List<byte[]> popped = new List<byte[]>();

                using (dt.Lock(key))
                {
                    int existing = dt.Count(key, DistributedDataType.List);
                    if (existing == 0)
                    {
                        // Continuing from inside the using block still releases this key's lock
                        // before the next key is tried.
                        continue;
                    }

                    // The count is capped at the list size, so COUNT 10 on a list of 3 pops all 3.
                    long wanted = count < existing ? count : existing;
                    for (long taken = 0; taken < wanted; taken++)
                    {
                        // Right pops recount on every pass, because the last index moves down
                        // after each removal.
                        int at = takeLeft ? 0 : dt.Count(key, DistributedDataType.List) - 1;
                        popped.Add(RespValueCodec.FromRaw(dt.ListItemAt(key, at)) ?? Array.Empty<byte>());
                        dt.ListRemoveAt(key, at);
                    }

                    if (dt.Count(key, DistributedDataType.List) == 0)
                    {
                        dt.DeleteKey(key);
                    }
                }

                if (popped.Count == 0)
                {
                    continue; // nothing popped here; try the next key
                }

                // The reply is a two-element array: the key name, then an array of the popped
                // elements in pop order.
                writer.WriteArrayHeader(2);
                writer.WriteBulkString(Encoding.UTF8.GetBytes(key));
                writer.WriteArrayHeader(popped.Count);
                foreach (byte[] item in popped)
                {
                    writer.WriteBulkString(item);
                }
                return RespCommandOutcome.Continue;
            }

            // A null reply means no listed key held a non-empty list.
            writer.WriteNull();
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Reads the whole list as decoded byte arrays, with each null decoded value stored as an
        /// empty array. The result is a copy, so later gateway edits do not change it.
        /// </summary>
        private static List<byte[]> Items(string key, RespDataTypeGateway dt)
        {
            int size = dt.Count(key, DistributedDataType.List);
            List<byte[]> items = new List<byte[]>(size);
            if (size == 0)
            {
                return items;
            }

            var range = dt.ListRange(key, 0, size);
            if (range != null)
            {
                foreach (var value in range)
                {
                    items.Add(RespValueCodec.FromRaw(value) ?? Array.Empty<byte>());
                }
            }

            return items;
        }

        /// <summary>
        /// Compares byte by byte. Two nulls count as equal through the reference check, and a null
        /// never equals a non-null array.
        /// </summary>
        private static bool Same(byte[] left, byte[] right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left == null || right == null)
            {
                return false;
            }
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a negative index to one counted from the end: -1 with size 5 gives 4. The result
        /// can still fall outside the list, for example -7 gives -2, so callers clamp it.
        /// </summary>
        private static long Normalise(long index, int size)
        {
            return index >= 0 ? index : size + index;
        }

        /// <summary>
        /// Null or empty input fails. Only a leading sign is allowed, so "+5" parses, but " 5" and
        /// "1.0" fail, and so does a value beyond the long range.
        /// </summary>
        private static bool TryLong(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
            {
                return false;
            }
            string text = Encoding.UTF8.GetString(raw);
            return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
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
        /// A null argument becomes an empty key name rather than an exception.
        /// </summary>
        private static string Text(byte[] value)
        {
            return value == null ? string.Empty : Encoding.UTF8.GetString(value);
        }
        #endregion
    }
}
