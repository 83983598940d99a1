using System;
using Alachisoft.NCache.Caching;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// A best-effort object lock around an unmasked read-modify-write (GETEX, GETDEL). The lock
    /// is ADVISORY by design: acquisition NEVER fails a command -- on timeout or a cache error
    /// the caller proceeds unlocked. A leaked lock self-expires after its lease time.
    /// </summary>
    internal sealed class RespKeyLock : IDisposable
    {
        private const string Module = "RespKeyLock";
        private static readonly TimeSpan LeaseTime = System.TimeSpan.FromSeconds(10);
        private const int AcquireBudgetMs = 750;
        private const int RetryDelayMs = 4;

        private readonly Caching.Cache _cache;
        private readonly string _lockKey;
        private readonly object _lockId;

        public bool Acquired { get; }

        private RespKeyLock(Caching.Cache cache, string lockKey, object lockId, bool acquired)
        {
            _cache = cache;
            _lockKey = lockKey;
            _lockId = lockId;
            Acquired = acquired;
        }

        /// <summary>
        /// A sidecar key with the same routing hash tag as the data key, suffixed so it never
        /// collides with the key itself.
        /// </summary>
        private static string LockKeyFor(string key)
        {
            return "{" + HashTagOf(key) + "}:xlock:" + key;
        }

        /// <summary>
        /// The FIRST "{...}" group of the key, when at least one character sits between the
        /// braces -- the standard hash-tag rule; otherwise the whole key.
        /// </summary>
        private static string HashTagOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? string.Empty;
            int start = key.IndexOf('{');
            if (start < 0) return key;
            int end = key.IndexOf('}', start + 1);
            // An empty "{}" group, or a '{' with no closing brace, is not a tag. For example,
            // "a{}b" uses the whole key, while "x{u1}y" uses "u1".
            return end > start + 1 ? key.Substring(start + 1, end - start - 1) : key;
        }

        /// <summary>
        /// Tries to take the lock within a short budget (contended mutations must not stack up
        /// seconds of waiting behind an advisory lock). The returned guard releases only what it
        /// actually holds; disposal never releases blind.
        /// </summary>
        public static RespKeyLock Acquire(Caching.Cache cache, string key)
        {
            if (cache == null) return new RespKeyLock(null, null, null, false);
            string lockKey = key;
            int started = Environment.TickCount;
            while (true)
            {
                try
                {
                    // The lease makes a lock whose guard is never disposed expire on its own after
                    // 10 seconds.
                    if (cache.Lock(lockKey, LeaseTime, out object lockId, out System.DateTime _, RespCacheGateway.NewOperationContext()))
                        return new RespKeyLock(cache, lockKey, lockId, true);
                    // A missing key hands back no holder's id: there is nothing to wait for.
                    if (lockId == null) return new RespKeyLock(null, null, null, false);
                }
                catch (Exception caught)
                {
                    RespLog.Detail("RespKeyLock.Acquire", key + ": " + caught.Message);
                    return new RespKeyLock(null, null, null, false);
                }
                // TickCount is in milliseconds and the budget is checked only after a failed
                // attempt, so at least one attempt is always made.
                if (unchecked(Environment.TickCount - started) >= AcquireBudgetMs)
                {
                    RespLog.Detail("RespKeyLock.Acquire", "gave up waiting for '" + key + "'; proceeding without the lock");
                    return new RespKeyLock(null, null, null, false);
                }
                System.Threading.Thread.Sleep(RetryDelayMs);
            }
        }

        public void Dispose()
        {
            // Only a guard that actually took the lock sends Unlock. Guards that gave up carry no
            // lock id and do nothing.
            if (!Acquired || _cache == null) return;
            // A failed release is only logged, because Dispose runs inside the caller's using
            // block and must not throw over the command's own result.
            try { _cache.Unlock(_lockKey, _lockId, false, RespCacheGateway.NewOperationContext()); }
            catch (Exception caught) { RespLog.Detail("RespKeyLock.Release", _lockKey + ": " + caught.Message); }
        }
    }
}
