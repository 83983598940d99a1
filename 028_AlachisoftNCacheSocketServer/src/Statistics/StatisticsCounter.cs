using System;
using System.Threading;

namespace Alachisoft.NCache.SocketServer.Statistics
{
    /// <summary>
    /// The counter set a client-facing listener publishes to: connected clients, and requests and
    /// responses served.
    /// </summary>
    public class StatisticsCounter : IDisposable
    {
        private long _connectedClients;
        private long _requests;
        private long _responses;

        public long ConncetedClients
        {
            get { return Interlocked.Read(ref _connectedClients); }
            set { Interlocked.Exchange(ref _connectedClients, value); }
        }

        public void IncrementRequestsPerSecStats(long value)
        {
            Interlocked.Add(ref _requests, value);
        }

        public void IncrementResponsesPerSecStats(long value)
        {
            Interlocked.Add(ref _responses, value);
        }

        /// <summary>The counters hold no resources; a set is dropped by its listener when it stops.</summary>
        public void Dispose()
        {
        }
    }
}
