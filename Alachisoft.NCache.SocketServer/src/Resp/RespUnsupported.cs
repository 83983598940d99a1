using System;
using System.Collections.Generic;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
	/// <summary>
	/// Commands that are real Redis commands and are not provided by this server.
	/// </summary>
	/// <remarks>
	/// Answering with a named reason lets a client tell "this command is known
	/// but unavailable here" from "this command does not exist".
	/// </remarks>
	internal static class RespUnsupported
	{
		/// <summary>
		/// The reason shared by every entry.
		/// </summary>
		internal const string NotInNCache = "not supported in NCache";

		/// <summary>
		/// Expands <see cref="Gaps"/> into the command -> reason map.
		/// </summary>
		private static Dictionary<string, string> Build()
		{
			// Lookups ignore case, so "zadd" and "ZADD" find the same reason. A command listed in
			// two gaps takes the reason from the later one.
			Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Gap gap in Gaps)
				foreach (string command in gap.Commands)
					map[command] = gap.Reason;
			return map;
		}

		/// <summary>
		/// Whether the reason map names <paramref name="command"/>.
		/// </summary>
		public static bool IsKnownButUnsupported(string command)
		{
			// A null command name is treated as not known rather than passed to the dictionary,
			// which would throw on null.
			return command != null && Reasons.ContainsKey(command);
		}

		/// <summary>
		/// Writes the most specific truthful reply for a command name the
		/// dispatcher did not recognise.
		/// </summary>
		/// <remarks>
		/// A known-but-missing command names itself and its reason. Anything
		/// else gets the Redis-shaped "unknown command" error.
		/// </remarks>
		public static RespCommandOutcome Write(RespRequest request, RespWriter writer)
		{
			// A request with no name is reported as '?' so the error text stays well formed.
			string name = request.Name ?? "?";
			string reason;
			if (Reasons.TryGetValue(name, out reason))
			{
				writer.WriteError("ERR unsupported command '" + name + "': " + reason);
			}
			else
			{
				// Only the first 3 arguments are echoed, each limited by the 32 passed to
				// DescribeArgs, so a huge payload does not flood the error.
				writer.WriteError("ERR unknown command '" + name + "', with args beginning with: " + request.DescribeArgs(3, 32));
			}
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// The reply for a cluster-management command on a node whose key
		/// distribution is not CRC16.
		/// </summary>
		/// <remarks>
		/// The RESP listener only advertises a cluster when distribution is
		/// CRC16, so otherwise the honest reply is a clear error rather than a
		/// fabricated topology.
		/// </remarks>
		public static RespCommandOutcome ClusterDisabled(RespRequest request, RespWriter writer)
		{
			// The request is not inspected. Every cluster-management command gets this same reply.
			writer.WriteError("ERR This instance has cluster support disabled: the RESP listener only advertises a cluster when keys are distributed by CRC16 (set crc-enabled=\"true\" for this cache in resp.ncconf on every node)");
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// The reason for a known-but-missing command, or null.
		/// </summary>
		public static string ReasonFor(string command)
		{
			string reason;
			return command != null && Reasons.TryGetValue(command, out reason) ? reason : null;
		}

		/// <summary>
		/// Every command this table answers for.
		/// </summary>
		public static IEnumerable<string> AllUnsupported()
		{
			// These are the dictionary's own keys, returned without copying. Callers must only
			// enumerate them.
			return Reasons.Keys;
		}

		/// <summary>
		/// A reason and the commands it explains.
		/// </summary>
		private sealed class Gap
		{
			public readonly string Reason;
			public readonly string[] Commands;

			public Gap(string reason, params string[] commands)
			{
				Reason = reason;
				// The params array is kept as given. The Gaps table is the only caller, and it
				// never changes the array afterwards.
				Commands = commands;
			}
		}

		/// <summary>
		/// Each entry grouped by feature area, so one area and one reason is the
		/// unit a reader has to check.
		/// </summary>
		private static readonly Gap[] Gaps = new Gap[]
		{
			// Sorted sets
			new Gap(NotInNCache, "ZADD", "ZINCRBY", "ZREM",
				"ZSCORE", "ZMSCORE", "ZRANK", "ZREVRANK",
				"ZRANGE", "ZREVRANGE", "ZRANGEBYSCORE", "ZREVRANGEBYSCORE",
				"ZRANGEBYLEX", "ZREVRANGEBYLEX", "ZRANGESTORE",
				"ZREMRANGEBYRANK", "ZREMRANGEBYSCORE", "ZREMRANGEBYLEX",
				"ZCARD", "ZCOUNT", "ZLEXCOUNT",
				"ZPOPMIN", "ZPOPMAX", "BZPOPMIN", "BZPOPMAX",
				"ZRANDMEMBER", "ZSCAN",
				"ZUNION", "ZINTER", "ZDIFF",
				"ZUNIONSTORE", "ZINTERSTORE", "ZDIFFSTORE", "ZINTERCARD",
				"ZMPOP", "BZMPOP"),

			// Transactions
			new Gap(NotInNCache, "MULTI", "EXEC", "DISCARD", "WATCH", "UNWATCH"),

			// Scripting and functions
			new Gap(NotInNCache, "EVAL", "EVALSHA", "EVAL_RO", "EVALSHA_RO",
				"SCRIPT", "FUNCTION", "FCALL", "FCALL_RO"),

			// Bitmaps over strings
			new Gap(NotInNCache, "SETBIT", "GETBIT", "BITCOUNT", "BITPOS", "BITOP",
				"BITFIELD", "BITFIELD_RO"),

			// HyperLogLog
			new Gap(NotInNCache, "PFADD", "PFCOUNT", "PFMERGE", "PFDEBUG", "PFSELFTEST"),

			// Geo
			new Gap(NotInNCache, "GEOADD", "GEOPOS", "GEODIST", "GEOHASH", "GEOSEARCH",
				"GEOSEARCHSTORE", "GEORADIUS", "GEORADIUSBYMEMBER",
				"GEORADIUS_RO", "GEORADIUSBYMEMBER_RO"),

			// Keyspace moves between databases and servers
			new Gap(NotInNCache, "MOVE", "MIGRATE"),

			// Keyspace enumeration and size
			new Gap(NotInNCache, "SCAN", "KEYS", "DBSIZE"),

			// Stream consumer-group auto-claim
			new Gap(NotInNCache, "XAUTOCLAIM"),

			// Persistence, replication and failover
			//
			// Silent success would be worse than an honest refusal: a script that
			// gets +OK from BGSAVE believes it has a backup.
			new Gap(NotInNCache, "SAVE", "BGSAVE", "BGREWRITEAOF", "LASTSAVE",
				"REPLICAOF", "SLAVEOF", "FAILOVER",
				// Replication stream commands.
				"SYNC", "PSYNC", "WAIT", "WAITAOF", "REPLCONF"),
			new Gap(NotInNCache, "ROLE"),

			// Cluster routing verbs
			new Gap(NotInNCache, "ASKING", "READONLY", "READWRITE", "RESTORE-ASKING"),

			// Modules
			new Gap(NotInNCache, "MODULE"),

			// Hash get-and-delete
			new Gap(NotInNCache, "HGETDEL"),

			// Introspection and diagnostics
			new Gap(NotInNCache, "SHUTDOWN", "DEBUG", "MONITOR", "SLOWLOG", "SWAPDB",
				"LATENCY", "MEMORY", "LOLWUT"),

			// Access control
			new Gap(NotInNCache, "ACL"),

			// Per-command database selection
			new Gap(NotInNCache, "SELECT_MULTI"),
		};

		/// <summary>
		/// Command -> reason. Built once from <see cref="Gaps"/> and never
		/// mutated, so concurrent command workers may read it freely.
		/// </summary>
		private static readonly Dictionary<string, string> Reasons = Build();
	}
}
