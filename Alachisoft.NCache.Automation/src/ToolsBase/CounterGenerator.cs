/*
 * Collects thread-safe counters for a performance run: each read or write adds one to its count,
 * adds its latency in ticks to a running total and raises the recorded maximum through Interlocked
 * operations. Errors are tallied per message, and once their total passes the configured limit the
 * shared cancellation source is cancelled. GenerateReport then turns the totals into rates and
 * millisecond averages, dividing by the configured duration rather than by any measured time.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Counts the reads, writes and errors of a performance run and their latencies (DateTime
    /// ticks); past the allowed number of errors it cancels the run.
    /// </summary>
    public class CounterGenerator
    {
        private readonly TimeSpan _duration;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly int _maxExceptions;
        private readonly ConcurrentDictionary<string, int> _exceptions = new ConcurrentDictionary<string, int>();
        private long _writes, _writeTicks, _maxWriteTicks;
        private long _reads, _readTicks, _maxReadTicks;
        private long _exceptionCount;

        public CounterGenerator(TimeSpan duration, CancellationTokenSource cancellationTokenSource, int maxExceptions)
        {
            _duration = duration;
            _cancellationTokenSource = cancellationTokenSource;
            _maxExceptions = maxExceptions;
        }

        public void UpdateWriteRequest(long ticks)
        {
            Update(ref _writes, ref _writeTicks, ref _maxWriteTicks, ticks);
        }

        public void UpdateReadRequest(long ticks)
        {
            Update(ref _reads, ref _readTicks, ref _maxReadTicks, ticks);
        }

        public void IncrementExceptionCount(string message)
        {
            // A null message is counted under the empty-string key together with empty messages.
            _exceptions.AddOrUpdate(message ?? string.Empty, 1, (_, count) => count + 1);
            // The check is strict: with a limit of 3, the fourth error cancels, and every later
            // error calls Cancel again.
            if (Interlocked.Increment(ref _exceptionCount) > _maxExceptions)
                _cancellationTokenSource.Cancel();
        }

        public string GenerateReport()
        {
            StringBuilder report = new StringBuilder();
            // Rates use the duration given to the constructor, so 5000 writes over 10 seconds
            // print as 500.00.
            double seconds = _duration.TotalSeconds;
            report.AppendLine("\tTotal Writes:\t\t\t" + _writes);
            report.AppendLine("\tWrites/sec:\t\t\t" + (_writes / seconds).ToString("F2"));
            report.AppendLine("\tAverage Write Latency (ms):\t" + AverageMilliseconds(_writeTicks, _writes));
            report.AppendLine("\tMax Write Latency (ms):\t\t" + TimeSpan.FromTicks(_maxWriteTicks).TotalMilliseconds.ToString("F3"));
            report.AppendLine("\tTotal Reads:\t\t\t" + _reads);
            report.AppendLine("\tReads/sec:\t\t\t" + (_reads / seconds).ToString("F2"));
            report.AppendLine("\tAverage Read Latency (ms):\t" + AverageMilliseconds(_readTicks, _reads));
            report.AppendLine("\tMax Read Latency (ms):\t\t" + TimeSpan.FromTicks(_maxReadTicks).TotalMilliseconds.ToString("F3"));
            report.AppendLine("\tTotal Operations/sec:\t\t" + ((_writes + _reads) / seconds).ToString("F2"));
            report.AppendLine("\tExceptions:\t\t\t" + _exceptionCount);
            foreach (var exception in _exceptions)
                report.AppendLine("\t\t" + exception.Value + " x " + exception.Key);
            return report.ToString();
        }

        private static void Update(ref long count, ref long totalTicks, ref long maxTicks, long ticks)
        {
            Interlocked.Increment(ref count);
            Interlocked.Add(ref totalTicks, ticks);
            long max;
            // The loop repeats only while the new value is larger and another thread changed the
            // maximum in between. For example, with a maximum of 50 and 80 ticks, if 90 lands
            // first, the reread finds 90 and the loop ends.
            while (ticks > (max = Interlocked.Read(ref maxTicks)) && Interlocked.CompareExchange(ref maxTicks, ticks, max) != max)
            {
            }
        }

        private static string AverageMilliseconds(long ticks, long count)
        {
            // A zero count returns "0" instead of dividing. Tick division truncates, so 25 ticks
            // over 2 gives 12 ticks, shown as 0.001.
            return count == 0 ? "0" : TimeSpan.FromTicks(ticks / count).TotalMilliseconds.ToString("F3");
        }
    }
}
