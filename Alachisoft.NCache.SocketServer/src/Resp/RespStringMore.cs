using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.Resp.DataTypes;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
	/// <summary>
	/// Additional Redis string commands: INCRBYFLOAT, MSETNX and LCS.
	/// </summary>
	/// <remarks>
	/// The floating-point parsing and formatting are shared with the hash
	/// commands through <see cref="RespHashExtras"/>, and the counter state is
	/// read through <see cref="RespDataTypeGateway"/>, so the error vocabulary
	/// is the same whichever command reached it.
	/// </remarks>
	internal static class RespStringMore
	{
		/// <summary>
		/// Upper bound on the LCS matrix: one cell per pair of characters, so an
		/// unbounded request would cost unbounded memory and CPU. The product of
		/// the two lengths must not exceed it.
		/// </summary>
		private const long LcsMaxCells = 2048 * 2048;

		/// <summary>
		/// Adds <paramref name="request"/>'s floating-point increment to the
		/// string at the key. An absent key counts as zero, a value that does
		/// not parse as a double is the Redis error, and the result is stored
		/// canonically through <see cref="RespHashExtras.FormatDouble"/>.
		/// </summary>
		public static RespCommandOutcome IncrByFloat(RespRequest request, RespWriter writer, RespCacheGateway gateway, RespDataTypeGateway dt)
		{
			// INCRBYFLOAT takes exactly a key and an increment; anything else is rejected before
			// the lock is taken.
			if (request.ArgCount != 2)
				return WrongArgs(writer, "incrbyfloat");

			string key = Text(request.GetArg(0));
			// The increment is checked before the key is touched, so a bad argument changes
			// nothing.
			if (!RespHashExtras.TryDouble(request.GetArg(1), out double increment))
				return NotAFloat(writer);

			string formatted;
			// The lock spans read, compute and write. Two concurrent increments on one key would
			// otherwise both read the same old value, and one of them would be lost.
			using (dt.Lock(key))
			{
				double current = 0d;
				bool wasCounter = false;
				// A counter key is read through the data-type gateway rather than as raw bytes. It
				// is then deleted so the string written below does not sit beside a counter entry.
				if (dt.Exists(key, DistributedDataType.Counter, out _))
				{
					current = dt.CounterGet(key);
					// The counter is replaced by a plain string value below.
					wasCounter = true;
				}
				else
				{
					Common.Caching.EntryType? type;
					byte[] raw = gateway.Get(key, out type);
					// Hashes, lists, sets and sorted sets are not numbers. They get WRONGTYPE
					// rather than the float error.
					if (IsCollection(type))
						return WrongType(writer);

					// A missing or empty value keeps current at zero, so "INCRBYFLOAT k 1.5" on an
					// absent key stores "1.5".
					if (raw != null && raw.Length > 0 && !RespHashExtras.TryDouble(raw, out current))
						return NotAFloat(writer);
				}

				double result = current + increment;
				// For example, 1e308 + 1e308 overflows to Infinity. Nothing is written in that
				// case, so the stored value stays finite and parseable.
				if (double.IsNaN(result) || double.IsInfinity(result))
				{
					writer.WriteError("ERR increment would produce NaN or Infinity");
					return RespCommandOutcome.Continue;
				}

				formatted = RespHashExtras.FormatDouble(result);

				// The TTL is read before the overwrite so that it can be reapplied afterwards.
				// Only a non-negative value is reapplied, as an absolute time from now.
				long ttlMs = gateway.GetTtlMilliseconds(key);
				if (wasCounter)
					dt.DeleteKey(key);
				gateway.Set(key, Encoding.UTF8.GetBytes(formatted), null);
				if (ttlMs >= 0)
					gateway.AddExpiration(key, gateway.CreateAbsoluteExpiration(DateTime.UtcNow.AddMilliseconds(ttlMs)));
			}

			writer.WriteBulkString(formatted);
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// Sets several string keys only if none of them exists — all-or-nothing,
		/// which is the whole point of the command.
		/// </summary>
		/// <returns>1 when every key was set, 0 when none was.</returns>
		public static RespCommandOutcome MSetNx(RespRequest request, RespWriter writer, RespCacheGateway gateway)
		{
			// The arguments must be one or more key/value pairs, so the count must be even and at
			// least 2.
			if (request.ArgCount < 2 || request.ArgCount % 2 != 0)
				return WrongArgs(writer, "msetnx");

			// Collapse duplicate keys before anything else. MSETNX is check-then-
			// set, so a key listed twice would test a state the first write of
			// that same key just created and spuriously fail. The last value
			// wins, and only once per key.
			int pairs = request.ArgCount / 2;
			Dictionary<string, int> first = new Dictionary<string, int>(StringComparer.Ordinal);
			List<string> keys = new List<string>(pairs);
			List<byte[]> values = new List<byte[]>(pairs);
			for (int pair = 0; pair < pairs; pair++)
			{
				string key = Text(request.GetArg(pair * 2));
				// A null value is stored as zero bytes rather than passed on as null.
				byte[] value = request.GetArg(pair * 2 + 1) ?? new byte[0];
				if (first.TryGetValue(key, out int at))
				{
					// A repeated key overwrites the value at its first position. "MSETNX a 1 a 2"
					// therefore sets a to "2" once.
					values[at] = value;
					continue;
				}
				first[key] = keys.Count;
				keys.Add(key);
				values.Add(value);
			}
			// Check first — a single pre-existing key fails the whole command and
			// writes nothing. If a write then fails, what was already written is
			// removed again.
			foreach (string key in keys)
				if (gateway.Contains(key))
				{
					// A single existing key means nothing is written and the reply is 0.
					writer.WriteInteger(0);
					return RespCommandOutcome.Continue;
				}

			List<string> set = new List<string>(keys.Count);
			bool failed = false;
			for (int pair = 0; pair < keys.Count; pair++)
			{
				// Add, not Set, so a key that appeared in the meantime refuses
				// instead of being clobbered.
				if (!gateway.Add(keys[pair], values[pair], null))
				{
					// A key that appeared after the check makes Add refuse. The loop stops at that
					// key so no later key is written.
					failed = true;
					break;
				}
				set.Add(keys[pair]);
			}

			if (failed)
			{
				// Only the keys this call added are deleted, so a key written concurrently by
				// someone else is left alone.
				foreach (string key in set)
					gateway.Delete(key);
				writer.WriteInteger(0);
				return RespCommandOutcome.Continue;
			}

			writer.WriteInteger(1);
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// The length of the longest common subsequence of two byte arrays, by
		/// the classic O(n*m) dynamic program, for the LEN form. The double
		/// buffer bounds memory to two rows rather than the whole matrix.
		/// </summary>
		private static int LcsLength(byte[] a, byte[] b)
		{
			// Rolling rows, with `a` on the longer axis so the row buffers are
			// the smaller of the two lengths — the matrix is symmetric in LCS.
			if (b.Length > a.Length)
			{
				byte[] swap = a;
				a = b;
				b = swap;
			}

			int[] previous = new int[b.Length + 1];
			int[] current = new int[b.Length + 1];
			for (int i = 1; i <= a.Length; i++)
			{
				for (int j = 1; j <= b.Length; j++)
				{
					// Byte equality: LCS is defined over the stored octets.
					current[j] = a[i - 1] == b[j - 1]
						? previous[j - 1] + 1
						: (previous[j] >= current[j - 1] ? previous[j] : current[j - 1]);
				}
				// The rows are swapped and the new current is cleared, so each row starts from
				// zero. previous then holds the finished row, which is why the result is read from
				// it.
				int[] swapRows = previous; previous = current; current = swapRows;
				Array.Clear(current, 0, current.Length);
			}
			// Example: a = "abc", b = "ac" gives 2. If either array is empty, the result is 0 and
			// the loops never run.
			return previous[b.Length];
		}

		/// <summary>
		/// String keys hold their octets directly. A key holding an integer
		/// counter is a string on the wire as well, so it is rendered; a
		/// collection key is not a string at all.
		/// </summary>
		private static bool TryStringValue(string key, RespCacheGateway gateway, RespDataTypeGateway dt, out byte[] value)
		{
			Common.Caching.EntryType? type;
			value = gateway.Get(key, out type);

			if (IsCollection(type))
			{
				value = null;
				return false;
			}

			// A counter is rendered as its invariant-culture digits, so LCS compares the same text
			// a GET-style reader would see.
			if (type == Common.Caching.EntryType.CounterBigInt)
				value = Encoding.ASCII.GetBytes(dt.CounterGet(key).ToString(CultureInfo.InvariantCulture));

			// A missing key counts as an empty string. LCS against it gives length 0, not an
			// error.
			value = value ?? new byte[0];
			return true;
		}

		private static bool IsCollection(Common.Caching.EntryType? type)
		{
			return type == Common.Caching.EntryType.Hash || type == Common.Caching.EntryType.List
				|| type == Common.Caching.EntryType.Set || type == Common.Caching.EntryType.SortedSet;
		}

		private static RespCommandOutcome WrongType(RespWriter writer)
		{
			writer.WriteError("WRONGTYPE Operation against a key holding the wrong kind of value");
			return RespCommandOutcome.Continue;
		}

		/// <summary>
		/// LCS key1 key2 [LEN] [IDX] [MINMATCHLEN len] [WITHMATCHLEN].
		/// </summary>
		/// <remarks>
		/// LEN returns only the length; IDX returns the matched ranges — `matches`
		/// pairs of byte ranges, each optionally carrying its length, filtered by
		/// MINMATCHLEN — followed by the overall `len`. Without either flag the
		/// common subsequence itself is returned. Combining LEN and IDX is
		/// rejected outright rather than silently picking one.
		/// </remarks>
		public static RespCommandOutcome Lcs(RespRequest request, RespWriter writer, RespCacheGateway gateway, RespDataTypeGateway dt)
		{
			if (request.ArgCount < 2)
				return WrongArgs(writer, "lcs");

			string key1 = Text(request.GetArg(0));
			string key2 = Text(request.GetArg(1));

			bool len = false;
			bool idx = false;
			bool withMatchLen = false;
			long minMatchLen = 0;
			for (int i = 2; i < request.ArgCount; i++)
			{
				if (request.ArgEquals(i, "LEN"))
				{
					len = true;
				}
				else if (request.ArgEquals(i, "IDX"))
				{
					idx = true;
				}
				else if (request.ArgEquals(i, "WITHMATCHLEN"))
				{
					withMatchLen = true;
				}
				else if (request.ArgEquals(i, "MINMATCHLEN") && i + 1 < request.ArgCount)
				{
					// MINMATCHLEN consumes the next argument. When it is the last token, it falls
					// through to the syntax error.
					if (!RespHashExtras.TryLong(request.GetArg(++i), out minMatchLen))
						return SyntaxError(writer);
					// A negative minimum behaves like zero and keeps every match.
					if (minMatchLen < 0) minMatchLen = 0;
				}
				else
				{
					return SyntaxError(writer);
				}
			}

			// The two output modes answer different questions, so there is no
			// result that honours both.
			if (len && idx)
			{
				writer.WriteError("ERR If you want both the length and indexes, please just use IDX.");
				return RespCommandOutcome.Continue;
			}

			byte[] a;
			byte[] b;
			if (!TryStringValue(key1, gateway, dt, out a) || !TryStringValue(key2, gateway, dt, out b))
			{
				// This error is raised if either key holds a collection, before any matrix is
				// allocated.
				writer.WriteError("ERR The specified keys must contain string values");
				return RespCommandOutcome.Continue;
			}

			// The product is taken in long so it cannot overflow int. The limit is 4,194,304
			// cells, so 3000 x 1500 = 4,500,000 is refused while 2048 x 2048 passes.
			long cells = (long)a.Length * b.Length;
			if (cells > LcsMaxCells)
			{
				writer.WriteError("ERR Strings too long for LCS (the product of the two lengths is " +
					cells.ToString(CultureInfo.InvariantCulture) + ", limit " + LcsMaxCells.ToString(CultureInfo.InvariantCulture) + ")");
				return RespCommandOutcome.Continue;
			}

			if (len)
			{
				writer.WriteInteger(LcsLength(a, b));
				return RespCommandOutcome.Continue;
			}

			// The same recurrence as LcsLength, but the full matrix rather than
			// two rows: the traceback walks it back from the bottom corner, so
			// every cell has to exist.
			int rows = a.Length + 1;
			int cols = b.Length + 1;
			// This allocates (a.Length+1) x (b.Length+1) ints, bounded by the cell check above.
			int[,] table = new int[rows, cols];
			for (int i = 1; i < rows; i++)
				for (int j = 1; j < cols; j++)
					table[i, j] = a[i - 1] == b[j - 1]
						? table[i - 1, j - 1] + 1
						: (table[i - 1, j] >= table[i, j - 1] ? table[i - 1, j] : table[i, j - 1]);

			int matchLen = table[a.Length, b.Length];

			if (!idx)
			{
				byte[] lcs = new byte[matchLen];
				int k = matchLen;
				// The walk fills lcs from its end, because it runs from the bottom-right corner
				// towards the start.
				for (int i = a.Length, j = b.Length; i > 0 && j > 0; )
				{
					if (a[i - 1] == b[j - 1]) { lcs[--k] = a[i - 1]; i--; j--; }
					else if (table[i - 1, j] > table[i, j - 1]) i--; else j--;
				}
				writer.WriteBulkString(lcs);
				return RespCommandOutcome.Continue;
			}

			// The traceback. On a diagonal match the run it belongs to is
			// extended while it stays contiguous, so one run is one match rather
			// than one per byte; the ranges are collected in walk order, which is
			// end to beginning. A match survives MINMATCHLEN only when its full
			// length reaches the bound.
			List<long[]> matches = new List<long[]>();
			for (int i = a.Length, j = b.Length; i > 0 && j > 0; )
			{
				if (a[i - 1] == b[j - 1])
				{
					// A diagonal match at the cell (i, j): the exclusive ends of both strings.
					int aEnd = i, bEnd = j;
					// Walk the contiguous run back to its start on both axes.
					for (; i > 0 && j > 0 && a[i - 1] == b[j - 1]; i--, j--) { }
					// The run length is the same on both axes, because i and j were decremented
					// together.
					long length = aEnd - i;
					if (length >= minMatchLen)
						matches.Add(new long[] { i, aEnd - 1, j, bEnd - j - 1 + j, length });
				}
				else if (table[i - 1, j] > table[i, j - 1]) { i--; }
				else { j--; }
			}

			// The reply has four elements: "matches", the match array, "len", and the full LCS
			// length. The length is not reduced by MINMATCHLEN filtering.
			writer.WriteArrayHeader(4);
			writer.WriteBulkString("matches");
			writer.WriteArrayHeader(matches.Count);
			foreach (long[] match in matches)
			{
				// Each match is two ranges, plus the length only when WITHMATCHLEN was given.
				int entries = withMatchLen ? 3 : 2;
				writer.WriteArrayHeader(entries);
				writer.WriteArrayHeader(2);
				writer.WriteInteger(match[0]);
				writer.WriteInteger(match[1]);
				writer.WriteArrayHeader(2);
				writer.WriteInteger(match[2]);
				writer.WriteInteger(match[3]);
				if (withMatchLen)
					writer.WriteInteger(match[4]);
			}
			writer.WriteBulkString("len");
			writer.WriteInteger(matchLen);
			return RespCommandOutcome.Continue;
		}

		private static RespCommandOutcome NotAFloat(RespWriter writer)
		{
			writer.WriteError("ERR value is not a valid float");
			return RespCommandOutcome.Continue;
		}

		private static RespCommandOutcome SyntaxError(RespWriter writer)
		{
			writer.WriteError("ERR syntax error");
			return RespCommandOutcome.Continue;
		}

		private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
		{
			writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
			return RespCommandOutcome.Continue;
		}

		private static string Text(byte[] value)
		{
			// A null argument becomes the empty key rather than throwing.
			return value == null ? string.Empty : Encoding.UTF8.GetString(value);
		}
	}
}
