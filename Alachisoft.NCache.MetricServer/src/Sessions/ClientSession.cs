/*
 * Holds metrics for one client connection: it stores counter data the client sends and can also
 * build counters in memory. When metadata arrives, AddCountersMetadata rebuilds one accumulator
 * per counter name and type. AccumulateCounters adds values into them by counter id, and
 * StoreInmemory turns them into CounterData entries for the session index. Data sent as snapshots
 * goes through StoreCountersData, and PublishMetric forwards values to the agent manager with the
 * client's cache name, config id and bind address as labels. The accumulator dictionary also
 * serves as the lock that guards it.
 */
using Alachisoft.NCache.Common.Caching.Statistics.CustomCounters;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.DataModel;
using Counter = Alachisoft.NCache.MetricServer.DataModel.Counter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.MetricServer.Sessions
{
    public class ClientSession : MetricsSession
    {
        /// <summary>
        /// This may be null when the session is built without client metadata; GetParamsList reads
        /// it.
        /// </summary>
        private Client _clientMetadata;

        public Client ClientMetadata
        {
            get { return _clientMetadata; }
        }

        /// <summary>
        /// Keyed by counter name; CounterIDMapCommon translates between these names and the numeric
        /// ids in incoming data.
        /// </summary>
        Dictionary<string, PerformanceCounterBase> _convertedCustomCounters = new Dictionary<string, PerformanceCounterBase>();
        Dictionary<string,double> _countersData= new Dictionary<string, double>();

        public ClientSession(string sessionId ,Client clientMeta=null) :base(sessionId,MetricPublisher.Client,"")
        {
            _clientMetadata = clientMeta;
        }

        internal void ConvertToCustomCounters(IEnumerable<Counter> counters)
        {
            lock (_convertedCustomCounters)
            {
                // Clearing first discards all values accumulated under the previous metadata.
                _convertedCustomCounters.Clear();
                foreach (Counter counter in counters)
                {
                    // Number, Average and the two rate types get accumulators, with both rate
                    // types using RateOfCounter. Other types are left out, so later data for them
                    // fails the lookup in AccumulateCounters. A repeated name makes Dictionary.Add
                    // throw.
                    switch(counter.Type)
                    {
                        case CounterType.Average:
                            _convertedCustomCounters.Add(counter.Name, new AverageCounter(counter.Name, ""));
                            break;
                        case CounterType.Number:
                            _convertedCustomCounters.Add(counter.Name, new NumberOfItemCounter(counter.Name, ""));
                            break;
                        case CounterType.RateOfCounter:
                        case CounterType.IntervalDataRate:
                            _convertedCustomCounters.Add(counter.Name, new RateOfCounter(counter.Name, ""));
                            break;
                    }
                }

            }

        }
       
        #region[MetricSession Abstract Methods Implementation]

        public override void AddCountersMetadata(CounterMetadataCollection counterMeta)
        {
            // The write time is updated and the metadata stored before the accumulators are
            // rebuilt. Each metadata entry is copied into a Counter that carries the collection's
            // category.
            UpdateWriteTime();

            StoreCountersMetadata(counterMeta);

            ConvertToCustomCounters(counterMeta.Counters.Select(x => new Counter {Category = counterMeta.Category,
                                                                                  Description = x.Description,
                                                                                  Name = x.Name,
                                                                                  Type=x.Type
                                                                                   }).ToList());


           
        }

        #endregion

        #region[internal Methods]

        //Counter Accumulator for Client Sesssion 


        public void StoreInmemory()
        {
            ConvertToCounters();
        }

        public void AccumulateCounters(CounterData counterData, short id)
        {
            try
            {
                lock (_convertedCustomCounters)
                {
                    if (_convertedCustomCounters != null)
                    {
                        // The id is mapped to a name to find the accumulator. An id with no
                        // accumulator throws KeyNotFoundException, which the catch below logs
                        // together with the id and data instead of rethrowing.
                        _convertedCustomCounters[CounterIDMapCommon.GetCounterName(id)].IncrementBy(counterData.Data);
                    }
                }
            }

            catch(Exception ex)
            {
                Logger.Error("Accumulate Counters, Client Session", ex.ToString());
                Logger.Info(string.Format("counterData:{0} id {1}", counterData, id));
            }
        }
       
        internal void ConvertToCounters()
        {
            List<CounterData> countersData = new List<CounterData>();

            lock (_convertedCustomCounters)
            {
                foreach (KeyValuePair<string, PerformanceCounterBase> counter in _convertedCustomCounters)
                {
                    double value = counter.Value.Value;
                    string name = counter.Key;
                    // The name is mapped back to its numeric id, so each entry has the same form
                    // as client-sent data and is stamped with the current UTC time.
                    short id = CounterIDMapCommon.GetCounerID(name);
                    CounterData newCd = new CounterData { Data = value, CounterId = id, Timestamp = DateTime.UtcNow };
                    PopulateCounterMeta(newCd);
                    countersData.Add(newCd);

                }
            }

            // Indexing happens after the lock is released, using the list built inside it.
            AddCountersDataToIndex(countersData, true);
        }



        #endregion


        #region [MetricSession Virtual Methods Implementation]

        public override void StoreCountersData(string sessionId, CounterDataCollection counterData)
        {
            try
            {
                IList<CounterData> convertedData = new List<CounterData>();
                // Each interval snapshot is indexed separately with its own timestamp, and the
                // list is cleared and reused for the next one. An exception ends the loop:
                // snapshots indexed before it are kept and later ones are skipped.
                for (int i = 0; i < counterData.Values.Count; i++)
                {
                    IntervalCounterDataCollection counterSnapShot = counterData.Values[i];
                    DateTime timeStamp = counterSnapShot.Timestamp;
                    foreach (KeyValuePair<short, double> counter in counterSnapShot.Values)
                    {
                        short id = counter.Key;
                        double data = counter.Value;
                        CounterData newCd = new CounterData { Data = data, CounterId = id, Timestamp = timeStamp };
                        PopulateCounterMeta(newCd);
                        convertedData.Add(newCd);
                    }
                    AddCountersDataToIndex(convertedData, true);
                    convertedData.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Client Session", ex.ToString());
            }

        }

        public override void PublishMetric(string instanceName, CounterData counterData)
        {
            try
            {
                _metricsAgentManager.PublishCounterData(instanceName, counterData, GetParamsList());
            }
            catch (Exception ex)
            {
                _logger.Error("MetricServer", ex.ToString());
            }
        }

        protected override List<string> GetParamsList()
        {
            // Label values are positional: cache name, cache config id and bind IP, in that order,
            // passed as counterParams to every agent.
            return new List<string> { _clientMetadata.CacheName, _clientMetadata.CacheConfigId, _clientMetadata.BindIP };
        }

        #endregion
    }
    
}
