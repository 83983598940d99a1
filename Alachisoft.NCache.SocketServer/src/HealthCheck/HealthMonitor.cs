using System;
using System.Threading;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.SocketServer.HealthCheck
{
    /// <summary>
    /// Runs the node's health verification on a timer and keeps the last report, so probes are
    /// answered from a snapshot instead of verifying on every request.
    /// </summary>
    public sealed class HealthMonitor : IDisposable
    {
        private readonly Func<HealthCheckReport> _verify;
        private readonly TimeSpan _interval;
        private readonly object _sync = new object();
        private Timer _timer;
        private volatile HealthCheckReport _snapshot;
        private int _verifying;

        /// <param name="verify">One verification run, e.g. <c>new CacheHostHealthVerifier().Verify</c>.</param>
        /// <param name="interval">Time between runs.</param>
        public HealthMonitor(Func<HealthCheckReport> verify, TimeSpan interval)
        {
            if (verify == null) throw new ArgumentNullException("verify");
            if (interval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("interval");
            _verify = verify;
            _interval = interval;
        }

        public TimeSpan Interval { get { return _interval; } }

        /// <summary>Verifies once now, then every interval.</summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => Verify(), null, TimeSpan.Zero, _interval);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_timer == null) return;
                _timer.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>The last report; before the first run completes, an unhealthy report that says so.</summary>
        public HealthCheckReport GetSnapshot()
        {
            HealthCheckReport snapshot = _snapshot;
            if (snapshot != null) return snapshot;
            return new HealthCheckReport
            {
                Healthy = false,
                ObservedUtc = DateTime.UtcNow,
                IntervalMs = (long)_interval.TotalMilliseconds,
                Error = "no health verification has completed yet",
            };
        }

        private void Verify()
        {
            // A run that outlasts the interval is not overlapped by the next tick.
            if (Interlocked.Exchange(ref _verifying, 1) != 0) return;
            try
            {
                HealthCheckReport report = _verify();
                report.IntervalMs = (long)_interval.TotalMilliseconds;
                _snapshot = report;
            }
            catch (Exception e)
            {
                NCacheServiceLogger.LogError("Health check: verification failed. " + e);
                _snapshot = new HealthCheckReport
                {
                    Healthy = false,
                    ObservedUtc = DateTime.UtcNow,
                    IntervalMs = (long)_interval.TotalMilliseconds,
                    Error = "Health verification failed: " + e.Message,
                };
            }
            finally
            {
                Interlocked.Exchange(ref _verifying, 0);
            }
        }
    }
}
