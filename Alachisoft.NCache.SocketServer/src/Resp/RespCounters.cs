using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Counter commands - the <c>INCRBY</c>/<c>DECRBY</c>/<c>INCRBYFLOAT</c> family and <c>MSETNX</c>.
    ///
    /// <see cref="RespKeyLock"/>, the per-key guard the counter handlers take around their
    /// read-modify-write, also lives in this file.
    /// </summary>
    internal static class RespCounters
    {
        #region Parsing

        /// <summary>
        /// Reads an already-stored count. The stored image is ASCII decimal. Anything that is not
        /// exactly a 64-bit integer is rejected: a key holding <c>"abc"</c> cannot be incremented,
        /// which is an error to report rather than a value to coerce to zero.
        /// </summary>
        private static bool TryStoredLong(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
                return false;
            // AllowLeadingSign with no white-space flags means " 5" or "5 " are rejected as stored
            // counts, while the argument parser (NumberStyles.Integer) accepts them.
            return long.TryParse(Encoding.ASCII.GetString(raw), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Reads the increment argument. <c>Integer</c> accepts a leading sign, so a negative
        /// delta can be written without relying on <c>DECRBY</c>'s own negation.
        /// </summary>
        private static bool TryArgumentLong(byte[] raw, out long value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
                return false;
            return long.TryParse(Encoding.ASCII.GetString(raw), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }

        #endregion

        #region INCRBY

        /// <summary>
        /// Increments a key by a 64-bit signed integer, creating it as <c>delta</c> when absent.
        ///
        /// Read-modify-write under <see cref="RespKeyLock"/>. The key's remaining lifetime is read
        /// before the write and applied again afterwards, so the increment keeps the key's TTL.
        /// </summary>
        public static RespCommandOutcome IncrBy(RespRequest request, RespWriter writer, RespCacheGateway gateway,
            string command, long fixedDelta, bool takesDelta, bool negate)
        {
            // INCR and DECR take only the key and use fixedDelta. INCRBY and DECRBY also take a
            // delta argument.
            int expected = takesDelta ? 2 : 1;
            if (request.ArgCount != expected)
                return WrongArgs(writer, command);

            long delta = fixedDelta;
            if (takesDelta)
            {
                if (!TryArgumentLong(request.GetArg(1), out delta))
                    return NotAnInteger(writer);
                if (negate)
                {
                    // Negating long.MinValue has no positive counterpart in 64 bits, so DECRBY
                    // with -9223372036854775808 is reported as overflow instead of wrapping back
                    // to itself.
                    if (delta == long.MinValue)
                        return OutOfRange(writer);
                    delta = -delta;
                }
            }

            string key = KeyOf(request, 0);

            using (gateway.Lock(key))
            {
                byte[] raw = gateway.Get(key);
                long current = 0;
                // An absent or empty value counts as 0, so the key is created holding exactly
                // delta. A present value that is not a plain integer is an error, and nothing is
                // written.
                if (raw != null && raw.Length > 0 && !TryStoredLong(raw, out current))
                    return NotAnInteger(writer);

                long updated;
                try
                {
                    // Overflow is refused and the stored value is left unchanged. For example,
                    // 9223372036854775807 plus 1 is reported as out of range.
                    updated = checked(current + delta);
                }
                catch (OverflowException)
                {
                    return OutOfRange(writer);
                }

                // The TTL is read after the value is computed but before the SET, because the SET
                // with a null expiry clears the key's lifetime. With 5000 ms left, the key is
                // re-armed to roughly 5000 ms from now.
                long ttlMs = gateway.GetTtlMilliseconds(key);

                gateway.Set(key, Digits(updated), expiry: null);

                // Re-arm the remaining lifetime read just before the SET above.
                if (ttlMs > 0)
                    gateway.AddExpiration(key, gateway.CreateAbsoluteExpiration(DateTime.UtcNow.AddMilliseconds(ttlMs)));

                writer.WriteInteger(updated);
            }

            return RespCommandOutcome.Continue;
        }

        #endregion

        #region INCRBYFLOAT

        /// <summary>
        /// Increments a key by a double-precision float, creating it as <c>delta</c> when absent.
        ///
        /// Guarded and TTL-preserving in the same way as <see cref="IncrBy"/>. The result is
        /// stored and returned as the text produced by <see cref="FormatDouble"/>.
        /// </summary>
        public static RespCommandOutcome IncrByFloat(RespRequest request, RespWriter writer, RespCacheGateway gateway)
        {
            if (request.ArgCount != 2)
                return WrongArgs(writer, "incrbyfloat");

            if (!TryDouble(request.GetArg(1), out double delta))
                return NotAFloat(writer);

            string key = KeyOf(request, 0);
            string updatedText;

            using (gateway.Lock(key))
            {
                byte[] raw = gateway.Get(key);
                double current = 0;
                // Stored text goes through the same parser as the argument, so a stored "inf" is
                // read as infinity and then refused by the finite-result check below.
                if (raw != null && raw.Length > 0 && !TryDouble(raw, out current))
                    return NotAFloat(writer);

                double updated = current + delta;
                // A sum can turn non-finite from finite inputs, for example 1e308 plus 1e308, or
                // from an infinite operand, for example inf plus -inf, which gives NaN.
                if (double.IsNaN(updated) || double.IsInfinity(updated))
                {
                    // A non-finite result is refused and the key is left untouched.
                    writer.WriteError("ERR increment would produce NaN or Infinity");
                    return RespCommandOutcome.Continue;
                }

                updatedText = FormatDouble(updated);

                long ttlMs = gateway.GetTtlMilliseconds(key);
                gateway.Set(key, Encoding.UTF8.GetBytes(updatedText), expiry: null);

                if (ttlMs > 0)
                    gateway.AddExpiration(key, gateway.CreateAbsoluteExpiration(DateTime.UtcNow.AddMilliseconds(ttlMs)));
            }

            // The reply is written after the lock is released. updatedText is assigned on every
            // path that reaches this line, because every other path returns earlier.
            writer.WriteBulkString(Encoding.UTF8.GetBytes(updatedText));
            return RespCommandOutcome.Continue;
        }

        #endregion

        #region MSETNX

        /// <summary>
        /// Sets every pair only if none of the keys exist; returns 1 on success, 0 otherwise.
        ///
        /// All-or-nothing: the call is refused if <i>any</i> key is present, and if an add fails
        /// part-way the keys this call had already written are removed again before 0 is returned.
        /// </summary>
        public static RespCommandOutcome MSetNx(RespRequest request, RespWriter writer, RespCacheGateway gateway)
        {
            // Zero arguments, or an odd number of arguments, cannot form key/value pairs.
            if (request.ArgCount < 2 || request.ArgCount % 2 != 0)
                return WrongArgs(writer, "msetnx");

            int pairs = request.ArgCount / 2;

            // One entry per distinct key in the call; when a key is named twice the later value
            // wins, and the dictionary records where it sits in `keys` so the value list can stay
            // parallel without a search.
            Dictionary<string, int> indexOfKey = new Dictionary<string, int>(pairs, StringComparer.Ordinal);
            List<string> keys = new List<string>(pairs);
            List<byte[]> values = new List<byte[]>(pairs);
            for (int i = 0; i < pairs; i++)
            {
                string key = KeyOf(request, i * 2);
                // A null value argument is stored as an empty value rather than being skipped, so
                // the key count and the value count stay equal.
                byte[] value = request.GetArg(i * 2 + 1) ?? Array.Empty<byte>();

                // A key named twice keeps its first position and takes the later value. For
                // example, a 1 b 2 a 3 stores a=3 and b=2.
                if (indexOfKey.TryGetValue(key, out int slot))
                {
                    values[slot] = value;
                    continue;
                }

                indexOfKey.Add(key, keys.Count);
                keys.Add(key);
                values.Add(value);
            }

            // If any key already exists, the call stops before writing anything and returns 0, so
            // nothing needs to be undone.
            foreach (string key in keys)
            {
                if (gateway.Contains(key))
                {
                    writer.WriteInteger(0);
                    return RespCommandOutcome.Continue;
                }
            }

            List<string> written = new List<string>(keys.Count);
            bool raced = false;
            for (int i = 0; i < keys.Count; i++)
            {
                // Add refuses a key that is present, which catches one created between the
                // Contains check and this write.
                if (!gateway.Add(keys[i], values[i], expiry: null))
                {
                    // Another writer added the key after the check above. Undo what this call
                    // had already written rather than reporting an ambiguous partial success.
                    raced = true;
                    break;
                }
                written.Add(keys[i]);
            }

            if (raced)
            {
                // Only keys this call itself added are deleted. The key that caused the failure
                // belongs to another writer and is left alone.
                foreach (string key in written)
                    gateway.Delete(key);

                writer.WriteInteger(0);
            }
            else
            {
                writer.WriteInteger(1);
            }

            return RespCommandOutcome.Continue;
        }

        #endregion

        #region Shared

        /// <summary>
        /// Renders the post-increment value as an <c>InvariantCulture</c> decimal string, so a
        /// later <c>GET</c> returns something that parses back.
        /// </summary>
        private static byte[] Digits(long value)
        {
            return Encoding.ASCII.GetBytes(value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads a stored or supplied float with <c>InvariantCulture</c> and also accepts the
        /// <c>inf</c>/<c>+inf</c>/<c>-inf</c> spellings.
        /// </summary>
        private static bool TryDouble(byte[] raw, out double value)
        {
            value = 0;
            if (raw == null || raw.Length == 0)
                return false;

            string text = Encoding.ASCII.GetString(raw).Trim();
            if (text == "inf" || text == "+inf")
            {
                value = double.PositiveInfinity;
                return true;
            }
            if (text == "-inf")
            {
                value = double.NegativeInfinity;
                return true;
            }

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The round-trip decimal image of the value, written out in fixed-point when the
        /// round-trip form would use an exponent, with trailing zeros and a bare trailing
        /// decimal point removed.
        /// </summary>
        internal static string FormatDouble(double value)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);

            // Round-trip formatting switches to exponent form for very large or very small
            // magnitudes, for example 1E+20. A later parse would accept that form, but the
            // fixed-point form is kept for this command's reply. F17 can show digits past the
            // round-trip precision.
            if (text.IndexOf('E') >= 0 || text.IndexOf('e') >= 0)
                text = value.ToString("F17", CultureInfo.InvariantCulture);

            // Zeros are trimmed only when a decimal point is present, so integral text such as
            // "100" keeps its zeros. "3.50000" becomes "3.5", and "2.000" becomes "2".
            if (text.IndexOf('.') >= 0)
            {
                text = text.TrimEnd('0');
                if (text.EndsWith(".", StringComparison.Ordinal))
                    text = text.Substring(0, text.Length - 1);
            }

            return text;
        }

        private static string KeyOf(RespRequest request, int index)
        {
            return Encoding.UTF8.GetString(request.GetArg(index));
        }

        private static RespCommandOutcome NotAnInteger(RespWriter writer)
        {
            writer.WriteError("ERR value is not an integer or out of range");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome OutOfRange(RespWriter writer)
        {
            writer.WriteError("ERR increment or decrement would overflow");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome NotAFloat(RespWriter writer)
        {
            writer.WriteError("ERR value is not a valid float");
            return RespCommandOutcome.Continue;
        }

        private static RespCommandOutcome WrongArgs(RespWriter writer, string command)
        {
            writer.WriteError("ERR wrong number of arguments for '" + command + "' command");
            return RespCommandOutcome.Continue;
        }

        #endregion
    }

    /// <summary>
    /// A pessimistic lock over one cache key, held for the span of a read-modify-write.
    ///
    /// The lease is short: the lock only makes a moment of local work atomic, and if this
    /// instance dies while holding it the cache releases the key on its own once the lease ends.
    /// </summary>
    internal sealed class RespKeyLock : IDisposable
    {
        private const string Module = "RespKeyLock";

        /// <summary>
        /// How long a command keeps retrying on a key someone else already holds before it gives
        /// up and proceeds without the lock.
        /// </summary>
        private const int AcquireBudgetMs = 750;
        private const int RetryDelayMs = 4;

        private readonly Caching.Cache _cache;
        private readonly string _lockKey;
        private readonly object _lockId;

        /// <summary>
        /// False when the lock could not be taken; the caller then proceeds unlocked rather than
        /// failing the command.
        /// </summary>
        public bool Acquired { get; }

        private RespKeyLock(Caching.Cache cache, string lockKey, object lockId, bool acquired)
        {
            _cache = cache;
            _lockKey = lockKey;
            _lockId = lockId;
            Acquired = acquired;
        }

        /// <summary>
        /// Takes the key's lock, retrying while another holder has it until the budget runs out.
        /// </summary>
        public static RespKeyLock Acquire(Caching.Cache cache, string key)
        {
            // With no cache, a lock that is not acquired is returned, so the using blocks in
            // callers still dispose something and nothing is unlocked.
            if (cache == null)
                return new RespKeyLock(null, null, null, false);

            int start = Environment.TickCount;

            while (true)
            {
                try
                {
                    // A false return means another holder has the key, and a retry follows. An
                    // exception is treated as final, and the command runs unlocked without further
                    // retries.
                    if (cache.Lock(key, LeaseTime, out object lockId, out _, RespCacheGateway.NewOperationContext()))
                        return new RespKeyLock(cache, key, lockId, true);
                }
                catch (Exception ex)
                {
                    RespLog.Detail(Module + ".Acquire", key + ": " + ex.Message);
                    return new RespKeyLock(null, null, null, false);
                }

                // The unchecked subtraction keeps the elapsed time right across the TickCount sign
                // wrap, which happens about every 24.9 days of uptime; comparing raw tick values
                // would misjudge the budget there.
                if (unchecked(Environment.TickCount - start) >= AcquireBudgetMs)
                {
                    RespLog.Detail(Module + ".Acquire", "gave up waiting for '" + key + "'; proceeding without the lock");
                    return new RespKeyLock(null, null, null, false);
                }

                // The retry cadence while the key is held elsewhere.
                System.Threading.Thread.Sleep(RetryDelayMs);
            }
        }

        public void Dispose()
        {
            // Unlock is called only for a lock this instance took, so a lock object that failed to
            // acquire never releases another holder's lock.
            if (!Acquired || _cache == null)
                return;

            try
            {
                _cache.Unlock(_lockKey, _lockId, false, RespCacheGateway.NewOperationContext());
            }
            catch (Exception ex)
            {
                RespLog.Detail(Module + ".Release", _lockKey + ": " + ex.Message);
            }
        }

        /// <summary>
        /// This lease is much longer than the 750 ms acquire budget. A lock left behind by a dead
        /// holder therefore still blocks other callers for up to 10 s, and each of them proceeds
        /// unlocked once its own budget runs out.
        /// </summary>
        private static readonly TimeSpan LeaseTime = TimeSpan.FromSeconds(10);
    }
}
