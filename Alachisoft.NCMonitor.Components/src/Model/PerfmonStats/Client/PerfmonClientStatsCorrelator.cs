/*
 * Singleton that shares client-side perfmon collectors, keyed by client address, category, counter
 * and instance. Registration looks up or creates a PerfmonClientStatsCollector while holding the
 * base class's Lock and StatsCollectors dictionary. It then subscribes the caller's callback and
 * returns a token carrying the collector's key. Keys are lowercased, so requests that differ only
 * in case map to the same collector.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats.Client
{
   public class PerfmonClientStatsCorrelator: CommonStatsCorrelator
    {
        static PerfmonClientStatsCorrelator s_instance = new PerfmonClientStatsCorrelator();

        public string Id(string ipAddress, string category, string counter, string instance)
        {
            return ipAddress + ":" + category + ":" + counter + ":" + instance;
        }

       

        public static PerfmonClientStatsCorrelator Instance { get { return s_instance; } }

        /// <summary>
        /// Lowercases the key to match the lowercase ids stored by GetPerfmonStatsCollector.
        /// </summary>
        public bool TryGetStatsCollector(string key, out CommonStatsCollectorBase statsCollector)
        {
            return this.StatsCollectors.TryGetValue(key.ToLower(), out statsCollector);
        }

      

        CommonStatsCollectorBase GetPerfmonStatsCollector( List<ClientNode> nodes, string instance, string counter, string category)
        {
            // Uses the second colon-separated part of the first node's ClientID. A ClientID with
            // no colon throws IndexOutOfRangeException, and an empty list throws on nodes[0].
            string id = Id(nodes[0].ClientID.Split(':')[1], category, counter, instance);

            id = id.ToLower();

            CommonStatsCollectorBase statsCollector = null;
            lock (Lock)
            {
                if (StatsCollectors.ContainsKey(id))
                {
                    statsCollector = StatsCollectors[id];
                }
                else
                {
                   
                        statsCollector = new PerfmonClientStatsCollector(nodes, counter, category, instance);
                    
                    statsCollector.TaskId = id;
                    StatsCollectors.Add(id, statsCollector);
               }
                // Subscribed on every call, including when an existing collector is reused, so the
                // handler is attached once per registration.
                statsCollector.OnErrorMessageUpdateEvent += new ErrorMessage(OnPerfmonErrorMessage);
            }
            return statsCollector;
        }

         /// <summary>
         /// Unlike the base registration, this adds no polling task. GetPerfmonStatsCollector takes
         /// Lock again, which Monitor allows on the same thread. The token's ID and Callback let
         /// UnregsiterForPerfmonStats detach the callback later.
         /// </summary>
         public RegisterationToken RegisterForPerfmonStats(List<ClientNode> nodes, string instance, string counter, string category,
            PerfStatsCollected onPerfmonStatsCollectedCallback, RtContextValue jVCACHE)
        {
            CommonStatsCollectorBase statsCollector = null;
            lock (Lock)
            {
                statsCollector = GetPerfmonStatsCollector(nodes, instance, counter, category);
                statsCollector.OnPerfmonUpdateEvent += onPerfmonStatsCollectedCallback;
                RegisterationToken token = new RegisterationToken(this);
                token.ID = statsCollector.TaskId;
                token.Callback = onPerfmonStatsCollectedCallback;
                return token;
            }
        }
    }
}
