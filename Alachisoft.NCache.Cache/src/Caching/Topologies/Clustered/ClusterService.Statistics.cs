using System.Runtime.CompilerServices;
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class ClusterService
    {
        private readonly ClusterStatsCollector _statsCollector = new ClusterStatsCollector();

        /// <summary>
        /// The cluster layer's counters (Cluster ops/sec, bytes sent and received, socket times and
        /// sizes), kept from this member's calls and its channel's frames.
        /// </summary>
        public ClusterStatsCollector StatsCollector
        {
            get { return _statsCollector; }
        }
    }

    /// <summary>The counters of a cluster member's channel, read by their performance counter names.</summary>
    internal class ClusterStatsCollector
    {
        private readonly RateOfCounter _clusterOps = new RateOfCounter("Cluster ops/sec", null);
        private readonly RateOfCounter _bytesSent = new RateOfCounter("Bytes sent/sec", null);
        private readonly RateOfCounter _bytesReceived = new RateOfCounter("Bytes received/sec", null);
        private readonly NumberOfItemCounter _sendTime = new NumberOfItemCounter("Socket send time (msec)", null);
        private readonly NumberOfItemCounter _sendSize = new NumberOfItemCounter("Socket send size (bytes)", null);
        private readonly NumberOfItemCounter _recvTime = new NumberOfItemCounter("Socket recv time (msec)", null);
        private readonly NumberOfItemCounter _recvSize = new NumberOfItemCounter("Socket recv size (bytes)", null);

        /// <summary>One call this member made on others, or answered for one.</summary>
        public void IncrementClusterOps()
        {
            _clusterOps.Increment();
        }

        /// <summary>A frame the channel wrote: the last one's time and size are the socket send counters.</summary>
        public void OnFrameSent(int size, double milliseconds)
        {
            _bytesSent.IncrementBy(size);
            _sendSize.Value = size;
            _sendTime.Value = milliseconds;
        }

        public void OnFrameReceived(int size, double milliseconds)
        {
            _bytesReceived.IncrementBy(size);
            _recvSize.Value = size;
            _recvTime.Value = milliseconds;
        }

        /// <summary>
        /// The counter's value; negative when the channel has no such counter. The channel writes
        /// each frame as it is sent, without queues or nagling, so those counts are 0.
        /// </summary>
        public double GetCounterValue(string counterName)
        {
            switch (counterName)
            {
                case "Cluster ops/sec": return _clusterOps.Value;
                case "Bytes sent/sec": return _bytesSent.Value;
                case "Bytes received/sec": return _bytesReceived.Value;
                case "Socket send time (msec)": return _sendTime.Value;
                case "Socket send size (bytes)": return _sendSize.Value;
                case "Socket recv time (msec)": return _recvTime.Value;
                case "Socket recv size (bytes)": return _recvSize.Value;
                case "TcpDownQueueCount":
                case "TcpUpQueueCount":
                case "BcastQueueCount":
                case "McastQueueCount":
                case "NaglingMsgCount": return 0;
            }
            return -1;
        }

        /// <summary>The cluster's operations per second under the counter's name; null when it is not kept.</summary>
        public StrongBox<double> GetClusterOpsPerSec(string counterName)
        {
            return counterName == "Cluster ops/sec" ? new StrongBox<double>(_clusterOps.Value) : null;
        }
    }
}
