using System;
using System.Threading;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;

namespace Alachisoft.NCache.SocketServer.Statistics
{
    /// <summary>
    /// The counter set a client-facing listener publishes to: connected clients, and requests,
    /// responses and bytes served, each per second.
    /// </summary>
    public class StatisticsCounter : IDisposable
    {
        private long _connectedClients;
        private readonly RateOfCounter _requests = new RateOfCounter("Requests/sec", null);
        private readonly RateOfCounter _responses = new RateOfCounter("Responses/sec", null);
        private readonly RateOfCounter _bytesSent = new RateOfCounter("Client bytes sent/sec", null);
        private readonly RateOfCounter _bytesReceived = new RateOfCounter("Client bytes received/sec", null);

        public long ConncetedClients
        {
            get { return Interlocked.Read(ref _connectedClients); }
            set { Interlocked.Exchange(ref _connectedClients, value); }
        }

        public void IncrementRequestsPerSecStats(long value)
        {
            _requests.IncrementBy(value);
        }

        public void IncrementResponsesPerSecStats(long value)
        {
            _responses.IncrementBy(value);
        }

        public void IncrementBytesSentPerSecStats(long bytesSent)
        {
            _bytesSent.IncrementBy(bytesSent);
        }

        public void IncrementBytesReceivedPerSecStats(long bytesReceived)
        {
            _bytesReceived.IncrementBy(bytesReceived);
        }

        /// <summary>
        /// The counter of that name. The listeners write each reply and event as it comes, so
        /// their queues (events, responses, notifications) are empty, and they log no requests:
        /// those counters, like any other name, read 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            switch (counterName)
            {
                case "Requests/sec": return _requests.Value;
                case "Responses/sec": return _responses.Value;
                case "Client bytes sent/sec": return _bytesSent.Value;
                case "Client bytes received/sec": return _bytesReceived.Value;
                case "# Clients": return ConncetedClients;
            }
            return 0;
        }

        /// <summary>The counters hold no resources; a set is dropped by its listener when it stops.</summary>
        public void Dispose()
        {
        }
    }
}
