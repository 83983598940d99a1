/*
 * Builds a fixed, case-insensitive lookup table of supported RESP commands, each with an arity, a
 * flag set and the argument positions that hold keys. The static array is turned into a dictionary
 * once, at type initialisation. Find resolves a command name through that dictionary. ExtractKeys
 * uses the found entry's first, last and step positions to pull the key arguments out of a
 * request's argument list.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp
{
    internal static class RespCommandTable
    {
        /// <summary>
        /// One command's metadata. FirstKey, LastKey and Step are indices into a request's argument
        /// list, with the command name at index 0, so a FirstKey of 1 means the first argument
        /// after the name. A negative LastKey counts back from the end of the list, and a FirstKey
        /// or Step of 0 marks a command with no fixed key positions.
        /// </summary>
        internal sealed class Entry
        {
            public readonly string Name;
            public readonly int Arity;
            public readonly string[] Flags;
            public readonly int FirstKey;
            public readonly int LastKey;
            public readonly int Step;

            public Entry(string name, int arity, string[] flags, int firstKey, int lastKey, int step)
            {
                this.Name = name;
                this.Arity = arity;
                this.Flags = flags;
                this.FirstKey = firstKey;
                this.LastKey = lastKey;
                this.Step = step;
            }
        }

        /// <summary>
        /// Shared flag arrays. Every entry that uses the same set points at the same array
        /// instance.
        /// </summary>
        private static readonly string[] R = new string[] { "readonly", "fast" };
        private static readonly string[] W = new string[] { "write", "denyoom" };
        private static readonly string[] Wf = new string[] { "write", "denyoom", "fast" };
        private static readonly string[] Admin = new string[] { "admin", "noscript", "loading", "stale" };
        private static readonly string[] Conn = new string[] { "fast", "loading", "stale" };
        private static readonly string[] Pubsub = new string[] { "pubsub", "fast", "loading", "stale" };

        /// <summary>
        /// Entry order here is the order Entries and Count expose. The three-zero entries (flushdb,
        /// xread, subscribe and others) yield no keys from ExtractKeys.
        /// </summary>
        private static readonly Entry[] All = new Entry[]
        {
            new Entry("get", 2, R, 1, 1, 1), new Entry("getex", -2, Wf, 1, 1, 1), new Entry("set", -3, W, 1, 1, 1), new Entry("setnx", 3, Wf, 1, 1, 1),
            new Entry("setex", 4, W, 1, 1, 1), new Entry("psetex", 4, W, 1, 1, 1), new Entry("getset", 3, W, 1, 1, 1), new Entry("getdel", 2, Wf, 1, 1, 1),
            new Entry("del", -2, W, 1, -1, 1), new Entry("unlink", -2, W, 1, -1, 1), new Entry("exists", -2, R, 1, -1, 1), new Entry("touch", -2, R, 1, -1, 1),
            new Entry("mget", -2, R, 1, -1, 1), new Entry("mset", -3, W, 1, -1, 2), new Entry("type", 2, R, 1, 1, 1), new Entry("flushdb", -1, Admin, 0, 0, 0),
            new Entry("flushall", -1, Admin, 0, 0, 0), new Entry("strlen", 2, R, 1, 1, 1), new Entry("append", 3, W, 1, 1, 1), new Entry("getrange", 4, R, 1, 1, 1),
            new Entry("substr", 4, R, 1, 1, 1), new Entry("setrange", 4, W, 1, 1, 1), new Entry("incr", 2, Wf, 1, 1, 1), new Entry("decr", 2, Wf, 1, 1, 1),
            new Entry("incrby", 3, Wf, 1, 1, 1), new Entry("decrby", 3, Wf, 1, 1, 1), new Entry("incrbyfloat", 3, Wf, 1, 1, 1), new Entry("msetnx", -3, W, 1, -1, 2),
            new Entry("lcs", -3, R, 1, 2, 1), new Entry("expire", -3, Wf, 1, 1, 1), new Entry("pexpire", -3, Wf, 1, 1, 1), new Entry("expireat", -3, Wf, 1, 1, 1),
            new Entry("pexpireat", -3, Wf, 1, 1, 1), new Entry("ttl", 2, R, 1, 1, 1), new Entry("pttl", 2, R, 1, 1, 1), new Entry("persist", 2, Wf, 1, 1, 1),
            new Entry("copy", -3, W, 1, 2, 1), new Entry("rename", 3, W, 1, 2, 1), new Entry("renamenx", 3, Wf, 1, 2, 1), new Entry("object", -2, R, 2, 2, 1),
            new Entry("sort", -2, W, 1, 1, 1), new Entry("sort_ro", -2, R, 1, 1, 1), new Entry("dump", 2, R, 1, 1, 1), new Entry("restore", -4, W, 1, 1, 1),
            new Entry("randomkey", 1, R, 0, 0, 0), new Entry("expiretime", 2, R, 1, 1, 1), new Entry("pexpiretime", 2, R, 1, 1, 1),

            new Entry("hset", -4, Wf, 1, 1, 1), new Entry("hmset", -4, Wf, 1, 1, 1), new Entry("hget", 3, R, 1, 1, 1), new Entry("hstrlen", 3, R, 1, 1, 1), new Entry("hmget", -3, R, 1, 1, 1),
            new Entry("hdel", -3, Wf, 1, 1, 1), new Entry("hexists", 3, R, 1, 1, 1), new Entry("hsetnx", 4, Wf, 1, 1, 1), new Entry("hlen", 2, R, 1, 1, 1), new Entry("hgetall", 2, R, 1, 1, 1),
            new Entry("hkeys", 2, R, 1, 1, 1), new Entry("hvals", 2, R, 1, 1, 1), new Entry("hincrby", 4, Wf, 1, 1, 1), new Entry("hincrbyfloat", 4, Wf, 1, 1, 1),
            new Entry("hrandfield", -2, R, 1, 1, 1), new Entry("hscan", -3, R, 1, 1, 1), new Entry("hexpire", -6, Wf, 1, 1, 1), new Entry("hpexpire", -6, Wf, 1, 1, 1),
            new Entry("hexpireat", -6, Wf, 1, 1, 1), new Entry("hpexpireat", -6, Wf, 1, 1, 1), new Entry("httl", -5, R, 1, 1, 1), new Entry("hpttl", -5, R, 1, 1, 1),
            new Entry("hexpiretime", -5, R, 1, 1, 1), new Entry("hpexpiretime", -5, R, 1, 1, 1), new Entry("hpersist", -5, Wf, 1, 1, 1), new Entry("hgetex", -5, Wf, 1, 1, 1),
            new Entry("hsetex", -6, Wf, 1, 1, 1),

            new Entry("lpush", -3, Wf, 1, 1, 1), new Entry("rpush", -3, Wf, 1, 1, 1), new Entry("lpushx", -3, Wf, 1, 1, 1), new Entry("rpushx", -3, Wf, 1, 1, 1),
            new Entry("lpop", -2, Wf, 1, 1, 1), new Entry("rpop", -2, Wf, 1, 1, 1), new Entry("llen", 2, R, 1, 1, 1), new Entry("lindex", 3, R, 1, 1, 1),
            new Entry("lset", 4, W, 1, 1, 1), new Entry("lrange", 4, R, 1, 1, 1), new Entry("lrem", 4, Wf, 1, 1, 1), new Entry("lpos", -3, R, 1, 1, 1),
            new Entry("linsert", 5, W, 1, 1, 1), new Entry("ltrim", 4, W, 1, 1, 1), new Entry("lmove", 5, Wf, 1, 2, 1), new Entry("rpoplpush", 3, Wf, 1, 2, 1),
            new Entry("lmpop", -4, W, 0, 0, 0), new Entry("blpop", -3, W, 1, -2, 1), new Entry("brpop", -3, W, 1, -2, 1), new Entry("blmove", 6, W, 1, 2, 1),
            new Entry("brpoplpush", 4, W, 1, 2, 1), new Entry("blmpop", -5, W, 0, 0, 0),

            new Entry("sadd", -3, Wf, 1, 1, 1), new Entry("srem", -3, Wf, 1, 1, 1), new Entry("sismember", 3, R, 1, 1, 1), new Entry("scard", 2, R, 1, 1, 1),
            new Entry("sdiff", -2, R, 1, -1, 1), new Entry("sinter", -2, R, 1, -1, 1), new Entry("sunion", -2, R, 1, -1, 1), new Entry("sdiffstore", -3, W, 1, -1, 1),
            new Entry("sinterstore", -3, W, 1, -1, 1), new Entry("sunionstore", -3, W, 1, -1, 1), new Entry("sintercard", -3, R, 0, 0, 0), new Entry("smismember", -3, R, 1, 1, 1),
            new Entry("smove", 4, Wf, 1, 2, 1), new Entry("sscan", -3, R, 1, 1, 1), new Entry("smembers", 2, R, 1, 1, 1), new Entry("spop", -2, Wf, 1, 1, 1),
            new Entry("srandmember", -2, R, 1, 1, 1),

            new Entry("xadd", -5, W, 1, 1, 1), new Entry("xlen", 2, R, 1, 1, 1), new Entry("xrange", -4, R, 1, 1, 1), new Entry("xrevrange", -4, R, 1, 1, 1),
            new Entry("xdel", -3, Wf, 1, 1, 1), new Entry("xtrim", -4, W, 1, 1, 1), new Entry("xread", -4, R, 0, 0, 0), new Entry("xgroup", -2, W, 0, 0, 0),
            new Entry("xreadgroup", -7, W, 0, 0, 0), new Entry("xack", -4, Wf, 1, 1, 1), new Entry("xinfo", -2, R, 0, 0, 0), new Entry("xpending", -3, R, 1, 1, 1),
            new Entry("xclaim", -6, Wf, 1, 1, 1), new Entry("xsetid", -3, Wf, 1, 1, 1),

            new Entry("subscribe", -2, Pubsub, 0, 0, 0), new Entry("unsubscribe", -1, Pubsub, 0, 0, 0), new Entry("psubscribe", -2, Pubsub, 0, 0, 0),
            new Entry("punsubscribe", -1, Pubsub, 0, 0, 0), new Entry("publish", 3, Pubsub, 0, 0, 0), new Entry("pubsub", -2, Pubsub, 0, 0, 0),
            new Entry("ssubscribe", -2, Pubsub, 0, 0, 0), new Entry("sunsubscribe", -1, Pubsub, 0, 0, 0), new Entry("spublish", 3, Pubsub, 0, 0, 0),

            new Entry("ping", -1, Conn, 0, 0, 0), new Entry("echo", 2, Conn, 0, 0, 0), new Entry("time", 1, Conn, 0, 0, 0), new Entry("quit", 1, Conn, 0, 0, 0),
            new Entry("hello", -1, Conn, 0, 0, 0), new Entry("auth", -2, Conn, 0, 0, 0), new Entry("select", 2, Conn, 0, 0, 0), new Entry("reset", 1, Conn, 0, 0, 0),
            new Entry("client", -2, Admin, 0, 0, 0), new Entry("command", -1, Conn, 0, 0, 0), new Entry("config", -2, Admin, 0, 0, 0), new Entry("info", -1, Conn, 0, 0, 0),
            new Entry("cluster", -2, Admin, 0, 0, 0),
        };

        /// <summary>
        /// Initialised once when the type is first used, after All has been set, because it is
        /// declared below All in the same class.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByName = Build();

        private static Dictionary<string, Entry> Build()
        {
            // OrdinalIgnoreCase lets "GET", "get" and "Get" resolve to the same entry. If two
            // entries shared a name, the later one in All would overwrite the earlier.
            Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in All)
            {
                map[entry.Name] = entry;
            }
            return map;
        }

        public static int Count { get { return All.Length; } }

        public static IEnumerable<Entry> Entries { get { return All; } }

        /// <summary>
        /// Returns null for a null, empty or unknown name instead of throwing, so callers must
        /// null-check the result.
        /// </summary>
        public static Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            Entry entry;
            return ByName.TryGetValue(name, out entry) ? entry : null;
        }

        /// <summary>
        /// Always returns a list, empty when the command is unknown or has no fixed key positions.
        /// The keys are the same byte arrays held in args, in argument order.
        /// </summary>
        public static List<byte[]> ExtractKeys(string name, IList<byte[]> args)
        {
            List<byte[]> keys = new List<byte[]>();
            Entry entry = Find(name);
            if (entry == null || entry.FirstKey <= 0 || entry.Step <= 0)
            {
                return keys;
            }

            // Resolves a negative LastKey against the actual argument count. For example, del a b
            // c has args ["del","a","b","c"], Count 4 and LastKey -1, so end = 3 and the keys are
            // a, b and c. For blpop a b 0, LastKey -2 gives end = 2, so the trailing timeout is
            // skipped.
            int end = entry.LastKey < 0 ? args.Count + entry.LastKey : entry.LastKey;
            // Clamps a fixed LastKey to the last index so a short request cannot index past the
            // list. For example, rename with only ["rename","x"] clamps end from 2 to 1 and
            // returns just x.
            if (end >= args.Count)
            {
                end = args.Count - 1;
            }

            // Step skips value arguments. For example, mset k1 v1 k2 v2 has Count 5, end 4 and
            // Step 2, which visits indices 1 and 3 (k1 and k2). If args holds only the name, end
            // ends up below FirstKey and the loop adds nothing.
            for (int index = entry.FirstKey; index <= end; index += entry.Step)
            {
                keys.Add(args[index]);
            }

            return keys;
        }
    }
}
