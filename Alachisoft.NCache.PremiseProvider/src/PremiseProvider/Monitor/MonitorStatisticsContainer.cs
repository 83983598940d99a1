/*
 * Keeps per-node MonitorStatistics in two dictionaries, one for servers and one for clients.
 * GetNode makes sure an entry exists for an IP before callers index into the dictionary with it.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Monitor
{
    /// <summary>
    /// Holds monitor statistics of server and client nodes, keyed by node IP.
    /// </summary>
    public class MonitorStatisticsContainer
    {
        public Dictionary<string, MonitorStatistics> ServerStatistics { get; set; }

        public Dictionary<string, MonitorStatistics> ClientStatistics { get; set; }

        public MonitorStatisticsContainer()
        {
            ServerStatistics = new Dictionary<string, MonitorStatistics>();
            ClientStatistics = new Dictionary<string, MonitorStatistics>();
        }

        /// <summary>
        /// Adds an empty MonitorStatistics for a new IP under a lock on the chosen dictionary, then
        /// returns the IP unchanged for use as the key. An enum value other than Server or Client
        /// leaves statistics null, so the lock throws.
        /// </summary>
        public string GetNode(string nodeIp, StatisticsType statisticsType)
        {
            Dictionary<string, MonitorStatistics> statistics = null;
            switch (statisticsType)
            {
                case StatisticsType.Server:
                    statistics = ServerStatistics;
                    break;
                case StatisticsType.Client:
                    statistics = ClientStatistics;
                    break;
            }

            lock (statistics)
            {
                // A null nodeIp throws here, outside the try that guards Add.
                if (!statistics.ContainsKey(nodeIp))
                {
                    try
                    {
                        statistics.Add(nodeIp, new MonitorStatistics());
                    }
                    catch (Exception)
                    {
                    }
                }
                return nodeIp;
            }
        }

        public enum StatisticsType
        {
            Server = 0,
            Client = 1
        }
    }
}
