/*
 * Supplies the label names that accompany metrics for each of five publisher kinds: cache, bridge,
 * bridged cache, client and system-wide. Each getter clears its backing list and refills it with
 * fixed defaults before returning it. As a result, values assigned through a setter never reach a
 * reader, and every read hands back the same list instance reset to defaults.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.MetricServer.Sessions
{
    public class LabelsManager
    {
        /// <summary>
        /// Indicate the CacheMetricLabels of metric.
        /// </summary>


        private List<string> cacheMetricLabels = new List<string>();
        private List<string> bridgeMetricLabels = new List<string>();
        private List<string> bridgedCacheMetricLabels = new List<string>();
        private List<string> clientMetricLabels = new List<string>();
        private List<string> systemMetricLabels = new List<string>();
        /// <summary>
        /// A list assigned here becomes the backing field, so the next get clears and refills the
        /// caller's own list. Callers that keep a returned list share it and will see it reset by
        /// any later get.
        /// </summary>
        public List<string> CacheMetricLabels
        {
            get

            {
                return DefaultCacheCountersLabels();
            }
            set
            {
                this.cacheMetricLabels = value;
            }
        }

        /// <summary>
        /// Indicate the BridgeMetricLabels of metric.
        /// </summary>
        public List<string> BridgeMetricLabels
        {
            get
            {
                return DefaultBridgeCountersLabels();
            }
            set
            {
                this.bridgeMetricLabels = value;
            }
        }

        /// <summary>
        /// Indicate the BridgedCacheMetricLabels of metric.
        /// </summary>
        public List<string> BridgedCacheMetricLabels
        {
            get
            {
                return DefaultBridgedCacheCountersLabels();
            }
            set
            {
                this.bridgedCacheMetricLabels = value;
            }
        }

        /// <summary>
        /// Indicate the ClientMetricLabels of metric.
        /// </summary>
        public List<string> ClientMetricLabels
        {
            get
            {
                return DefaultClientCountersLabels();
            }
            set
            {
                this.clientMetricLabels = value;
            }
        }

        /// <summary>
        /// Indicate the SystemMetricsLabels of metric.
        /// </summary>
        public List<string> SystemMetricsLabels
        {
            get
            {
                return DefaultSystemCountersLabels();
            }
            set
            {
                this.systemMetricLabels = value;
            }
        }
#region Helpers
        /// <summary>
        /// Clearing first keeps repeated gets from piling up duplicate labels.
        /// </summary>
        List<string> DefaultCacheCountersLabels()
        {
            cacheMetricLabels.Clear();

            //Cache Metric Specfific Labels
            cacheMetricLabels.Add("cache_id");
            cacheMetricLabels.Add("config_id");
            cacheMetricLabels.Add("server");
            cacheMetricLabels.Add("is_mirror");

            return cacheMetricLabels;
        }

        List<string> DefaultBridgeCountersLabels()
        {
            bridgeMetricLabels.Clear();

            //Bridge Metric Specific Labels
            bridgeMetricLabels.Add("bridge_id");
            bridgeMetricLabels.Add("config_id");
            bridgeMetricLabels.Add("server");
            bridgeMetricLabels.Add("is_mirror");

            return bridgeMetricLabels;
        }

        /// <summary>
        /// Unlike the bridge set, this one carries cache_id and omits is_mirror.
        /// </summary>
        List<string> DefaultBridgedCacheCountersLabels()
        {
            bridgedCacheMetricLabels.Clear();

            //Bridged Cache Metric Specific Labels
            bridgedCacheMetricLabels.Add("bridge_id");
            bridgedCacheMetricLabels.Add("config_id");
            bridgedCacheMetricLabels.Add("cache_id");
            bridgedCacheMetricLabels.Add("server");

            return bridgedCacheMetricLabels;
        }
        /// <summary>
        /// Client labels identify the source by client_ip rather than by server.
        /// </summary>
        List<string> DefaultClientCountersLabels()
        {
            clientMetricLabels.Clear();

            //Client Metric Specific Labels
            clientMetricLabels.Add("cache_id");
            clientMetricLabels.Add("config_id");
            clientMetricLabels.Add("client_ip");

            return clientMetricLabels;
        }
        /// <summary>
        /// System-wide labels carry no cache or config ID.
        /// </summary>
        List<string> DefaultSystemCountersLabels()
        {

            systemMetricLabels.Clear();

            //System Wide Metric Specfific Labels
            systemMetricLabels.Add("server_ip");
            systemMetricLabels.Add("installation_type");
            return systemMetricLabels;
        }
        #endregion
    }
}
