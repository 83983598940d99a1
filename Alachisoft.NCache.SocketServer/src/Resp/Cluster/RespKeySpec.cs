using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    /// <summary>
    /// Answers the two questions cluster mode asks of a command: where do its keys stand, and may it run
    /// when they resolve to more than one slot.
    /// <para>
    /// The shape comes from <see cref="RespCommandTable"/>, which carries first-key/last-key/step the
    /// way Redis's command table does. The set commands, the two-key moves, the numkeys-prefixed forms,
    /// MSETNX and the blocking pops are decided here instead. <see cref="RequiresOneSlot"/> is held
    /// separately because the table has no word for "may not run cross-slot".
    /// </para>
    /// </summary>
    internal static class RespKeySpec
    {
        /// <summary>
        /// How a command's keys are laid out, which decides whether SameSlot must be checked before
        /// it runs.
        /// </summary>
        internal enum Shape
        {
            None,
            Single,
            AllArgsAreKeys,
            KeyValuePairs,
            OneSlot,
        }

        private static readonly HashSet<string> AllArgsOneSlot = new HashSet<string>(StringComparer.Ordinal)
        {
            "SDIFF", "SINTER", "SUNION",
        };

        private static readonly HashSet<string> StoreOneSlot = new HashSet<string>(StringComparer.Ordinal)
        {
            "SDIFFSTORE", "SINTERSTORE", "SUNIONSTORE",
        };

        private static readonly HashSet<string> TwoKeysOneSlot = new HashSet<string>(StringComparer.Ordinal)
        {
            "SMOVE", "LMOVE", "RPOPLPUSH", "LCS",
        };

        private static readonly HashSet<string> NumKeyPrefixed = new HashSet<string>(StringComparer.Ordinal)
        {
            "SINTERCARD", "LMPOP",
        };

        private static readonly HashSet<string> BlockingOneSlot = new HashSet<string>(StringComparer.Ordinal)
        {
            "BLPOP", "BRPOP", "BLMOVE", "BRPOPLPUSH", "BLMPOP",
        };

        private static readonly HashSet<string> PairsOneSlot = new HashSet<string>(StringComparer.Ordinal)
        {
            "MSETNX",
        };

        /// <summary>
        /// Commands that must stay in one slot are tested before the table is consulted, so the
        /// table can never classify them as Single or AllArgsAreKeys.
        /// </summary>
        public static Shape ShapeOf(string command)
        {
            if (command == null) return Shape.None;
            if (RequiresOneSlot(command)) return Shape.OneSlot;

            RespCommandTable.Entry entry = RespCommandTable.Find(command);
            // A first-key of 0 in the table means the command names no keys.
            if (entry == null || entry.FirstKey == 0)
            {
                return Shape.None;
            }

            // A last-key of 1 with a first-key that is not 0 means exactly one key, the first
            // argument.
            if (entry.LastKey == 1) return Shape.Single;

            if (entry.LastKey < 0)
            {
                // A negative last-key runs to the last argument; a step of 2 makes it key/value pairs.
                return entry.Step == 2 ? Shape.KeyValuePairs : Shape.AllArgsAreKeys;
            }

            // A fixed key range of more than one key: every key must land in one slot.
            return Shape.OneSlot;
        }

        /// <summary>A command whose keys must all hash to one slot.</summary>
        public static bool RequiresOneSlot(string command)
        {
            if (command == null) return false;

            return AllArgsOneSlot.Contains(command)
                   || StoreOneSlot.Contains(command)
                   || TwoKeysOneSlot.Contains(command)
                   || NumKeyPrefixed.Contains(command)
                   || PairsOneSlot.Contains(command)
                   || BlockingOneSlot.Contains(command);
        }

        /// <summary>
        /// The keys a request names, in order. Null when they cannot be read because the request is
        /// malformed - a count that is not a number, say - which is a parse error for the client to
        /// see rather than a slot question.
        /// </summary>
        public static List<string> KeysOf(RespRequest request)
        {
            // Arguments here exclude the command name, so index 0 is the first key. Table
            // positions count the name as 1, which is why FromTable subtracts one.
            if (request == null || request.Name == null) return null;

            string name = request.Name;
            List<string> keys = new List<string>();

            // SDIFFSTORE's destination is argument 0 and is included, so the destination must
            // share a slot with its sources.
            if (AllArgsOneSlot.Contains(name) || StoreOneSlot.Contains(name))
            {
                if (request.ArgCount < 1) return null;
                for (int i = 0; i < request.ArgCount; i++)
                {
                    keys.Add(Text(request.GetArg(i)));
                }
                return keys;
            }

            if (TwoKeysOneSlot.Contains(name))
            {
                if (request.ArgCount < 2) return null;
                keys.Add(Text(request.GetArg(0)));
                keys.Add(Text(request.GetArg(1)));
                return keys;
            }

            if (PairsOneSlot.Contains(name))
            {
                // MSETNX takes key value pairs, so an odd count or a count under 2 is malformed.
                // Keys sit at even indexes: "a 1 b 2" gives a and b.
                if (request.ArgCount < 2 || request.ArgCount % 2 != 0) return null;
                for (int i = 0; i < request.ArgCount; i += 2)
                {
                    keys.Add(Text(request.GetArg(i)));
                }
                return keys;
            }

            if (name == "BLPOP" || name == "BRPOP")
            {
                // The timeout is last; every argument before it is a key.
                if (request.ArgCount < 2) return null;
                for (int i = 0; i < request.ArgCount - 1; i++)
                {
                    keys.Add(Text(request.GetArg(i)));
                }
                return keys;
            }

            // BLMOVE has directions and a timeout after its two keys, and BRPOPLPUSH has a
            // timeout, so both need at least three arguments.
            if (name == "BLMOVE" || name == "BRPOPLPUSH")
            {
                if (request.ArgCount < 3) return null;
                keys.Add(Text(request.GetArg(0)));
                keys.Add(Text(request.GetArg(1)));
                return keys;
            }

            if (name == "BLMPOP")
            {
                // BLMPOP timeout numkeys key [key ...] LEFT|RIGHT ...
                if (request.ArgCount < 3) return null;
                long count;
                if (!long.TryParse(Text(request.GetArg(1)), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                    return null;
                // The count must fit the arguments after timeout and numkeys. With 5 arguments,
                // numkeys can be at most 3, so the largest readable index is 4.
                if (count <= 0 || count > request.ArgCount - 2) return null;
                for (int i = 2; i < 2 + count; i++)
                {
                    keys.Add(Text(request.GetArg(i)));
                }
                return keys;
            }

            if (NumKeyPrefixed.Contains(name))
            {
                if (request.ArgCount < 2) return null;
                long count;
                if (!long.TryParse(Text(request.GetArg(0)), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                    return null;
                // SINTERCARD and LMPOP put numkeys first. A count of 0, a negative count, or one
                // larger than the arguments that remain cannot be read.
                if (count <= 0 || count > request.ArgCount - 1) return null;
                for (int i = 1; i <= count; i++)
                {
                    keys.Add(Text(request.GetArg(i)));
                }
                return keys;
            }

            return FromTable(request);
        }

        private static List<string> FromTable(RespRequest request)
        {
            RespCommandTable.Entry entry = RespCommandTable.Find(request.Name);
            if (entry == null || entry.FirstKey == 0) return null;

            int first = entry.FirstKey - 1;
            // A negative last-key counts back from the final argument. With 5 arguments and
            // last-key -1, last = 4 + 0 = 4. With -2, last = 3.
            int last = entry.LastKey < 0 ? (request.ArgCount - 1) + (entry.LastKey + 1) : entry.LastKey - 1;
            // A step of 0 or below would never move the loop forward, so it is taken as 1.
            int step = entry.Step <= 0 ? 1 : entry.Step;

            if (first < 0 || first >= request.ArgCount) return null;
            // A fixed range longer than the request is clipped rather than rejected. A short
            // request still yields the keys it has.
            if (last >= request.ArgCount) last = request.ArgCount - 1;

            List<string> keys = new List<string>();
            for (int i = first; i <= last; i += step)
            {
                keys.Add(Text(request.GetArg(i)));
            }
            // An empty result becomes null, so callers handle it the same way as a malformed
            // request.
            return keys.Count == 0 ? null : keys;
        }

        /// <summary>
        /// Every key in one slot. True when key hashing is disabled, and for no keys or a single key.
        /// </summary>
        public static bool SameSlot(IList<string> keys)
        {
            if (!RedisKeyHash.Enabled) return true;
            // Zero keys or one key cannot span slots.
            if (keys == null || keys.Count <= 1) return true;

            int slot = RedisKeyHash.GetSlot(keys[0]);
            for (int i = 1; i < keys.Count; i++)
            {
                if (RedisKeyHash.GetSlot(keys[i]) != slot) return false;
            }
            return true;
        }

        /// <summary>The reply text for a multi-key command that spans slots.</summary>
        internal const string CrossSlotError = "CROSSSLOT Keys in request don't hash to the same slot";

        private static string Text(byte[] value)
        {
            // A null argument hashes as an empty key rather than throwing.
            return value == null ? string.Empty : Encoding.UTF8.GetString(value);
        }
    }
}
