using System;
using System.Threading;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// This class will create a thread, which will stress the cache with random write/read operations.
    /// </summary>
    public class PerformanceTask
    {
        /// <summary>
        /// Counter generator for calculating the operation counters.
        /// </summary>
        CounterGenerator _counterGenerator;

        /// <summary>
        /// Cache instance for performing operations on it.
        /// </summary>
        ICache _cache;

        /// <summary>
        /// Byte array object containing data to be stressed.
        /// </summary>
        byte[] _data;

        /// <summary>
        /// Cancellation token for receiving cancellation requests.
        /// </summary>
        CancellationToken _cancellationToken;

        /// <summary>
        /// Absolute expiration of inserted items, in seconds.
        /// </summary>
        double itemExpiration;

        /// <summary>
        /// Used only in the constructor.
        /// </summary>
        private Random _random = new Random();

        /// <summary>
        /// A constructor for the class.
        /// </summary>
        /// <param name="counterGenerator">Counter generator for calculating the operation counters.</param>
        /// <param name="cache">Cache instance for performing operations on it.</param>
        /// <param name="objectSize">Size in bytes of the data to be stressed.</param>
        /// <param name="cancellationToken">Cancellation token for receiving cancellation requests.</param>
        /// <param name="absoluteExpiration">Absolute expiration of inserted items, in seconds.</param>
        public PerformanceTask(CounterGenerator counterGenerator, ICache cache, int objectSize, CancellationToken cancellationToken, double absoluteExpiration)
        {
            _counterGenerator = counterGenerator;
            _cache = cache;
            // One random payload is filled once and shared by every insert. A size of 0 gives
            // empty values, and a negative size throws.
            _data = new byte[objectSize];
            _random.NextBytes(_data);
            _cancellationToken = cancellationToken;
            itemExpiration = (absoluteExpiration);
        }

        /// <summary>
        /// This method will intialize the task for performing write and read operations.
        /// </summary>
        /// <param name="readWriteRatio">Read-Write ratio on how many read operations to be done after a single write operation.</param>
        /// <param name="duration">The duration for the stress test automation.</param>
        public void StartPerformance(int readWriteRatio, TimeSpan duration)
        {
            DoOperation(readWriteRatio, duration);
        }

        /// <summary>
        /// This method will perform write and read operations.
        /// </summary>
        /// <param name="readWriteRatio">Read-Write ratio on how many read operations to be done after a single write operation.</param>
        /// <param name="duration">The duration for the stress test automation.</param>
        private void DoOperation(int readWriteRatio, TimeSpan duration)
        {
            DateTime _startTime = DateTime.Now;
            // Duration is checked once per iteration, so a run can overshoot by one write plus its
            // reads.
            while ((DateTime.Now - _startTime) < duration)
            {
                if (_cancellationToken.IsCancellationRequested) return;
                // A fresh key per iteration means every write adds a new item, and the reads that
                // follow target that item.
                string _key = Guid.NewGuid().ToString();
                try
                {
                    // Latencies are in DateTime ticks of 100 ns. For example, 2 ms is 20,000
                    // ticks.
                    long _startTicks = DateTime.Now.Ticks;
                    _cache.Insert(_key, new CacheItem() { Value = _data, Expiration = new Expiration(ExpirationType.Absolute, TimeSpan.FromSeconds(itemExpiration)) });
                    long _stopTicks = DateTime.Now.Ticks;
                    _counterGenerator.UpdateWriteRequest(_stopTicks - _startTicks);
                }
                catch (Exception excp)
                {
                    // Failures after cancellation end the loop without being counted.
                    if (_cancellationToken.IsCancellationRequested) break;
                    _counterGenerator.IncrementExceptionCount(excp.Message);
                }

                try
                {
                    // A ratio of 3 gives one write followed by three reads of the same key. A
                    // ratio of 0 means writes only. One failed read skips the rest for that key.
                    for (int i = 0; i < readWriteRatio; i++)
                    {
                        if (_cancellationToken.IsCancellationRequested) return;
                        long _startTicks = DateTime.Now.Ticks;
                        _cache.Get<byte[]>(_key);
                        long _stopTicks = DateTime.Now.Ticks;
                        _counterGenerator.UpdateReadRequest(_stopTicks - _startTicks);
                    }
                }
                catch (Exception excp)
                {
                    if (_cancellationToken.IsCancellationRequested) break;
                    _counterGenerator.IncrementExceptionCount(excp.Message);
                }
            }
        }
    }
}
