using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    /// <summary> 
    /// Collects Standardized performance stats.
    /// </summary>
    class WebPerfmonStatsCollector : PerfmonStatsCollector
    {

        /// <summary>
        /// When this is set to a counter name, every value read for that counter is written to the
        /// console.
        /// </summary>
        public static string DebugCounter = null;

        protected Alachisoft.NCMonitor.Components.Model.Management.ClusterManager _clusterManager;
       

        /// <summary> 
        /// Constructor that only accept a unique instance of node. 
        /// Accepting the node as parameter also enables the module to support perfmon counters for non-cache types in future.
        /// </summary>
        /// <exception cref="ArgumentNullException">Throws when the node is null.</exception>
        public WebPerfmonStatsCollector(Node node, string counter, string category, string instance, ClusterManager clusterManager)
            : base(node, counter, category, instance)
        {
            _clusterManager = clusterManager;
        }

        /// <summary>
        /// Initializes and probes different components of the collector.
        /// </summary>
        public override void Initialize()
        {
        }

        protected override void CollectStats()
        {
            try
            {
                if (!Disposed)
                {
                    CacheServer server = _clusterManager.GetCacheServer(_node.Address.IpAddress.ToString());
                    _statistics.Value = (float)server.GetPerfmonValue(_name, this._statistics.Category, this._instance, this._isReplica);
                    if (DebugCounter != null)
                    {
                        if (string.Compare(_name, DebugCounter) == 0)
                        {
                            Console.WriteLine($"Counter: {_name} Value: {_statistics.Value} fromm {_node.Address} ");
                        }
                    }
                   
                    RaiseEvent(_statistics);
                }
            }
            catch (Exception e)
            {
                if (!exceptionOccured)
                {
                    Alachisoft.NCMonitor.Components.Util.ErrorLogger.WriteToLog(e);
                    exceptionOccured = true;
                }
            }
        }
    }
}
