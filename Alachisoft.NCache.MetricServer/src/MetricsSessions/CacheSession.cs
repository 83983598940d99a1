using System.Collections.Generic;
using System;

using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCache.MetricServer.DataModel;
using Alachisoft.NCache.MetricServer.Sessions;

namespace Alachisoft.NCache.MetricServer.MetricsSessions
{
    /// <summary>
    /// Cache session associated with the cache which will be
    /// responsible for persisting all the metrics for metadata, events and metadata
    /// for the associated cache
    /// </summary>
    
    public sealed class CacheSession : MetricsSession 
    {

        private CacheConfig _cacheMetadata;

        public CacheConfig CacheMetadata { get { return _cacheMetadata; } }

        private bool _needToPublishMetaCounters = true;

        /// <summary>
        /// The base session key is ConfigId with "_Replica" appended for replicas, so a cache and
        /// its replica on one node get separate keys. metadata is dereferenced here before the null
        /// check below, so a null metadata throws at this point.
        /// </summary>
        public CacheSession(string SessionId, DataModel.CacheConfig metadata, string version = null):
            base(SessionId, MetricPublisher.NCache, (metadata.ConfigId + (metadata.FromReplica ? "_Replica" : "")))
        {
            Version = version;
           
            if (metadata != null)
            {
                _cacheMetadata = metadata;
            }

        }

        /// <summary>
        /// Publishes the Metric to metric capture framework via metric agent manager 
        /// </summary>
        /// <param name="counterData">counter data with all the values associated with a single counter to be published</param>       
        public override void PublishMetric(string instanceName, DataModel.CounterData counterData)
        {
            try
            {
                //Parsing to trim extra string from instance name
                //eg: webCache:ncache_cache_requests -> ncache_cache_requests
                string counterName = ExtractCounterName(instanceName);
                // These three counters describe the monitoring node rather than the cache, so they
                // get the cluster IP and installation type labels instead of the cache labels.
                if (counterName == "ncache_cpu_usage" || counterName == "ncache_memory_usage" || counterName == "ncache_network_usage")
                {
                    PublishSystemMetrics(instanceName, counterData);
                }
                else
                {
                    PublishCacheMetrics(instanceName, counterData);

                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so one bad counter value does not stop the rest of the
                // batch.
                Logger.Error("Metric Server", "Unable to persist Metadata for Session: " + SessionId + "\n" + e.ToString());
            }
        }
        /// <summary>
        /// Publishes System Metrics such as CPU, Memory, Network Usage of the Monitoring node
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="counterData"></param>
        public void PublishSystemMetrics(string instanceName, DataModel.CounterData counterData)
        {
            //Setting up metric labels/tags for the systems like Cluster IP and installation type
            List<string> labels = GetSystemMetricsParamsList();

            //Initiating the counter data publishing with metrics agents via metrics agent manager
            _metricsAgentManager.PublishCounterData(instanceName, counterData, labels);
        }
        
        /// <summary>
        /// Publishes Cache Metrics such as counter Metrics of the Cache and its associated instances
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="counterData"></param>
        public void PublishCacheMetrics(string instanceName, DataModel.CounterData counterData)
        {
            //Setting up metric labels/tags for the cache like Cache Name, Config Id etc.
            List<string> labels = GetParamsList();

            //Initiating the counter data publishing with metrics agents via metrics agent manager
            _metricsAgentManager.PublishCounterData(instanceName, counterData, labels);

            // The two derived counters are sent once per session, on the first cache counter,
            // using the values from the metadata given when the session was created.
            if (_needToPublishMetaCounters)
            {
                PublishTotalCacheSizeCounter();
                PublishConfiguredServersCounter();
                _needToPublishMetaCounters = false;
            }
        }

        private void PublishConfiguredServersCounter()
        {
            // Built locally from cache metadata because the publisher never sends this counter
            // itself.
            DataModel.Counter counter = CreateCounter("configured_servers_count", "Total number of configured servers", Common.Monitoring.CounterType.Counter, Common.Monitoring.Publisher.Cache);
            DataModel.CounterData counterVal = new DataModel.CounterData { Data = _cacheMetadata.ConfiguredServersCount, CounterMetadata = counter };

            // Produces the same instance-name shape as publisher counters, so Dispose can find it
            // by the "configured_servers_count" substring.
            string counterInstanceName = this.GetCounterInstanceName(this.GetCounterNameWithLiteral(counter.Name,counter.Category));
            
            //Metadata labels for configured_servers_count counter for Prometheus. Initial 4 values are same for all other counters
            //These 4 values are appended in the beginning of every labels list for all counters
            //Description 4 values:
                //1: Cache name/id registered on the server for which the metrics are being captured
                //2: A logical name set on the server side so that metrics can distinguish caches with same name on different clusters
                //3: IP address of the node where metric are being captured
                //4: boolean flag to indicate whether the cache is from a replica or local cache
            //5: Comma separated list of configured servers. Unique to configured_servers_count counter to display in dashboard
            List<string> labels = GetConfiguredServersParamsList();
            
            //Initiating the counter data publishing with metrics agents via metrics agent manager
            _metricsAgentManager.PublishCounterData(counterInstanceName, counterVal, labels);

        }

        /// <summary>
        /// Publishes the Total Cache Size Counter
        /// </summary>
        private void PublishTotalCacheSizeCounter()
        {
            DataModel.Counter counter = CreateCounter("total_cache_size", "Total size of the cache", Common.Monitoring.CounterType.Counter, Common.Monitoring.Publisher.Cache);
            // The value comes from the session's cache metadata, not from a counter sent by the
            // publisher.
            DataModel.CounterData counterVal = new DataModel.CounterData { Data = _cacheMetadata.CacheSize , CounterMetadata = counter };

            string counterInstanceName = this.GetCounterInstanceName(this.GetCounterNameWithLiteral(counter.Name, counter.Category));
            
            //Metadata labels for total_cache_size counter for Prometheus. Same all 4 values are also applies to all other counters
            //These 4 values are appended in the beginning of every labels list for all counters
            //Description 4 values:
                //1: Cache name/id registered on the server for which the metrics are being captured
                //2: A logical name set on the server side so that metrics can distinguish caches with same name on different clusters
                //3: IP address of the node where metric are being captured
                //4: boolean flag to indicate whether the cache is from a replica or local cache
            List<string> labels = GetParamsList();
            
            //Initiating the counter data publishing with metrics agents via metrics agent manager
            _metricsAgentManager.PublishCounterData(counterInstanceName, counterVal, labels);
        }

        /// <summary>
        /// Returns list containing the labels.
        /// </summary>
        /// <returns></returns>
        protected override List<string> GetParamsList()
        {
            // The order CacheId, ConfigId, ClientServerIP, FromReplica must match the label names
            // the agents register; other label lists build on it.
            return new List<string>()
            {
                _cacheMetadata.CacheId,
                _cacheMetadata.ConfigId,
                _cacheMetadata.ClientServerIP,
                _cacheMetadata.FromReplica.ToString()
            };
        }
        /// <summary>
        /// Labels for the CPU, memory and network counters only: cluster IP, then installation
        /// type.
        /// </summary>
        private List<string> GetSystemMetricsParamsList()
        {
            return new List<string>()
            {
              _cacheMetadata.ClusterIP,
              _cacheMetadata.InstallationType
            };
        }


        private List<string> GetConfiguredServersParamsList()
        {

            // Starts from the four cache labels so only the fifth label, the configured server
            // list, is extra.
            List<string> configuredServersLabels = GetParamsList();
            //Adding configured_server labels at the end
            // these labels only contain string of all the connected Servers
            configuredServersLabels.Add(_cacheMetadata.ConfiguredServers);
            return configuredServersLabels;
        }



        /// <summary>
        /// to create counter for cache metadata
        /// </summary>
        /// <param name="counterName"></param>
        /// <param name="description"></param>
        /// <param name="type"></param>
        /// <param name="publisher"></param>
        /// <returns></returns>
        private DataModel.Counter CreateCounter(string counterName, string description, Common.Monitoring.CounterType type, Common.Monitoring.Publisher publisher)
        {
            return new DataModel.Counter
            {
                Name = counterName,
                Type = type,
                Description = description,
                Category = publisher
            };
        }


        public override void Dispose()
        {
            // Locks the counter list so counters are not added while their agent instances are
            // being removed.
            lock (_counters)
            {
               
                foreach (var counter in _counters)
                {
                    // Each counter is removed with the same label values it was published with,
                    // otherwise the agent would not match the instance.
                    if (counter.Contains("configured_servers_count"))
                    {
                        _metricsAgentManager.DiposeCounterInstance(counter, GetConfiguredServersParamsList());
                    }
                    else if (counter.Contains("ncache_cpu_usage") ||
                             counter.Contains("ncache_memory_usage") ||
                             counter.Contains("ncache_network_usage"))
                    {
                        _metricsAgentManager.DiposeCounterInstance(counter, GetSystemMetricsParamsList());
                    }

                    // Runs for every counter, including the special ones already handled above, so
                    // those are also removed once with the cache labels.
                    _metricsAgentManager.DiposeCounterInstance(counter, GetParamsList());

                }
            }


        }
        /// <summary>
        /// Extracts Counter name from complete instance name i.e. Cache:Counter
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        private string ExtractCounterName(string instanceName)
        {
            // Returns empty when the name has no ':', so the name is then treated as a cache
            // counter.
            string counterName = string.Empty;
            try
            {
                // Takes only the part after the first ':'; for "webCache:ncache_cache_requests"
                // this gives "ncache_cache_requests".
                counterName = instanceName.Split(':')[1];
            }
            catch (Exception)
            {
                //do nothing
            } 
            return counterName;
        }
    }
}
