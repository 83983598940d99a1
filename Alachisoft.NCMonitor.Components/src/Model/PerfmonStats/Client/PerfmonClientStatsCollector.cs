using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCMonitor.Components.Util;
using System.Collections.Generic;

using Alachisoft.NCache.Common.Net;
using System.Text;
using Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client.Calculators;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client
{
    /// <summary>
    /// Collects Standardized performance Summations.
    /// </summary>
    public class PerfmonClientStatsCollector : PerfmonStatsCollector
    {
        PerformanceStatistics _stats;
        ICounterCalculator calculator;
        string node;

        /// <summary>
        /// Expects an id with at least two ':'-separated parts and returns the second. With fewer
        /// parts it throws IndexOutOfRangeException.
        /// </summary>
        public string GetClientNodeIpAddress(string ClientId)
        {
            string[] subStrings = ClientId.Split(':');
            return subStrings[1];
           
        }

        /// <summary> 
        /// Constructor that only accept a unique instance of node. 
        /// Accepting the node as parameter also enables the module to support perfmon counters for non-cache types in future.
        /// </summary>
        /// <exception cref="ArgumentNullException">Throws when the node is null.</exception>

        public PerfmonClientStatsCollector(List<ClientNode> nodes, string counter, string category, string instance)
            : base(nodes[0], counter, category, instance)
        {
            this._stats = new PerformanceStatistics(instance, counter, category);
            this.node = GetClientNodeIpAddress(nodes[0].ClientID);
        }
   
        private string getAddress(ClientNode clientNode)
        {
            string[] subStrings = clientNode.ClientID.Split(':');
            string address="";
            if (subStrings.Length > 1)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(subStrings[subStrings.Length - 2]);
                sb.Append(":");
                sb.Append(subStrings[subStrings.Length - 1]);
                address = sb.ToString();
               

            }
            return address;
        }

        

        /// <summary>
        /// Initializes and probes different components of the collector.
        /// </summary>
        public override void Initialize()
        {
            
        }

        protected override void CollectStats()
        {
           
             if (!Disposed)
               RaiseEvent(_stats);
        }
    }
}
