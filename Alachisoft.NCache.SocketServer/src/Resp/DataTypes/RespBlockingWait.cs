using System;
using System.Collections.Generic;
using System.Threading;

namespace Alachisoft.NCache.SocketServer.Resp.DataTypes
{
    /// <summary>
    /// Coordination for the list-wake family (BLPOP / BRPOP / BLMOVE / BLMPOP): a list
    /// mutation signals every list key it touches, and a command blocked on any of those
    /// keys retries its pop. No delivery timing is promised; a signal never pushes an item -
    /// waiters re-pop and act on what they find, so wakes can be spurious and are reconciled
    /// by re-checking.
    ///
    /// A wait with no relevant mutation ends at its deadline with a RESP nil.
    /// </summary>
    internal static class RespBlockingWait
    {
        // How often a blocked command re-checks its deadline and retries between signals.
        private const int PollIntervalMs = 25;

        // Upper bound on any single command's deadline. A non-positive or absurd client
        // value is clamped to this rather than overflowing the tick math.
        internal const int MaxBlockMs = 3600000;

        /// <summary>
        /// Holds the current thread's waiter between Enlist and Release; this relies on both
        /// running on the thread that called Until.
        /// </summary>
        [ThreadStatic]
        private static List<ManualResetEventSlim> _enlisted;

        /// <summary>
        /// Called after a list mutation succeeds: wakes every command currently blocked on
        /// <paramref name="key"/>.
        /// </summary>
        public static void Signal(string key)
        {
            // A null or empty key can never have a registered waiter.
            if (string.IsNullOrEmpty(key))
                return;

            // Setting the waiters under the lock keeps Release from disposing a waiter while it is
            // being set.
            lock (Gate)
            {
                List<ManualResetEventSlim> waiting;
                if (!Waiters.TryGetValue(key, out waiting))
                    return;

                foreach (ManualResetEventSlim waiter in waiting)
                    waiter.Set();
            }
        }

        /// <summary>Convenience overload - signals each key of a command's argument set.</summary>
        public static void Signal(IEnumerable<string> keys)
        {
            if (keys == null)
                return;
            foreach (string key in keys)
                Signal(key);
        }

        /// <summary>
        /// The blocking retry loop a list-wake command's blocking step runs: try once
        /// immediately, and on a miss block the calling thread under the command's deadline,
        /// re-trying <paramref name="attempt"/> each time a mutation behind any of
        /// <paramref name="keys"/> signals the command's waiter or the poll interval elapses.
        /// Returns <c>true</c> on a pop; <c>false</c> once the deadline expires, in which case
        /// the caller replies RESP nil / *-1.
        /// </summary>
        public static bool Until(IList<string> keys, long timeoutMs, Func<bool> attempt)
        {
            // The first attempt runs before any registration, so a value already present is popped
            // without blocking.
            if (attempt())
                return true;

            // A timeout of 0 or less maps to MaxBlockMs (3600000 ms); larger values are clamped to
            // the same cap.
            long effectiveTimeout = timeoutMs <= 0
                ? MaxBlockMs
                : Math.Min(timeoutMs, MaxBlockMs);
            // TickCount wraps around; the unchecked int subtraction below still gives the correct
            // remaining time across the wrap.
            int deadlineTicks = Environment.TickCount + (int)effectiveTimeout;

            WaitHandle[] handles = Enlist(keys);
            try
            {
                while (true)
                {
                    // For example, a deadline of 1000 with TickCount at 990 leaves 10 ms, so the
                    // next wait is 10 ms instead of 25.
                    int remainingMs = deadlineTicks - Environment.TickCount;
                    if (remainingMs <= 0)
                        return false;

                    // Which handle woke the wait doesn't matter; every wake, signal or poll
                    // timeout, leads to one retry.
                    WaitHandle.WaitAny(handles, Math.Min(PollIntervalMs, remainingMs));

                    // Clear every enlisted waiter before the next attempt.
                    foreach (ManualResetEventSlim waiter in _enlisted)
                        waiter.Reset();

                    // Resetting before the retry means a signal that lands during the attempt
                    // still leaves the waiter set, so it is not lost.
                    if (attempt())
                        return true;
                }
            }
            finally
            {
                // Unregisters on every exit, including when attempt throws, so Waiters keeps no
                // stale entries.
                Release(keys);
            }
        }

        // One waiter per blocked command, registered under each of its keys while it
        // blocks; a key's entry is dropped once no command waits on it.
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, List<ManualResetEventSlim>> Waiters =
            new Dictionary<string, List<ManualResetEventSlim>>(StringComparer.Ordinal);

        private static WaitHandle[] Enlist(IList<string> keys)
        {
            // One waiter serves all of the command's keys, so a signal on any of them wakes it.
            ManualResetEventSlim waiter = new ManualResetEventSlim(false);
            _enlisted = new List<ManualResetEventSlim>(1) { waiter };

            lock (Gate)
            {
                foreach (string key in keys)
                {
                    List<ManualResetEventSlim> waiting;
                    if (!Waiters.TryGetValue(key, out waiting))
                    {
                        waiting = new List<ManualResetEventSlim>();
                        Waiters[key] = waiting;
                    }
                    // Listing the same key twice still registers the waiter only once under it.
                    if (!waiting.Contains(waiter))
                        waiting.Add(waiter);
                }
            }

            // A wait with no keys waits on a handle that is never signalled, so it only
            // polls until the deadline.
            return new WaitHandle[] { waiter.WaitHandle };
        }

        private static void Release(IList<string> keys)
        {
            // Takes the thread-static list and clears it before disposing, so later code on this
            // thread cannot touch the disposed waiter.
            List<ManualResetEventSlim> enlisted = _enlisted;
            _enlisted = null;
            if (enlisted == null)
                return;

            lock (Gate)
            {
                foreach (string key in keys)
                {
                    List<ManualResetEventSlim> waiting;
                    if (!Waiters.TryGetValue(key, out waiting))
                        continue;

                    foreach (ManualResetEventSlim waiter in enlisted)
                        waiting.Remove(waiter);

                    // Removes the key entry once no one waits on it, so Signal on that key returns
                    // early.
                    if (waiting.Count == 0)
                        Waiters.Remove(key);
                }
            }

            // Disposed only after unregistering under the lock, so Signal can no longer reach
            // these waiters.
            foreach (ManualResetEventSlim waiter in enlisted)
                waiter.Dispose();
        }
    }
}
