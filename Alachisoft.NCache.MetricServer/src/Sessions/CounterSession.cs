/*
 * Buffers counter samples for one metrics session and turns them into named metric instances held
 * by an agent manager. Metadata comes first: StoreCountersMetadata assigns IDs to it and copies it
 * into CountersMetadata. Samples then arrive through StoreCountersData, get their metadata
 * attached, and go into a sliding in-memory index flagged as pending. CreateCounters registers one
 * instance per metadata counter, after which PersistCounters publishes each pending sample once
 * and clears its flag. IntializeCounters must run first, because the index it creates is locked by
 * the store, read and persist paths; Dispose releases the registered instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.MetricServer.DataModel;
using Counter = Alachisoft.NCache.MetricServer.DataModel.Counter;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.MetricsAgents;

namespace Alachisoft.NCache.MetricServer.Sessions
{
    /// <summary>
    /// Concrete sessions supply GetParamsList and may override PublishMetric, CreateCounters and
    /// the InitializeCounterMetadata hooks.
    /// </summary>
    public abstract class CounterSession
    {
        #region[Variables]

        MetricsDBSession _metric;
        /// <summary>
        /// Set by CreateCounters after every metadata counter is registered; while it is false,
        /// PersistCounters clears pending flags without publishing anything.
        /// </summary>
        protected bool CountersMetaPersisted { get; private set; }
        protected long CounterRefTime
        {
            get { return _refTime; }
            set { _refTime = value; }
        }
        public MetricsDBSession Metric
        {
            get { return _metric; }
        }
        protected long _refTime;
        /// <summary>
        /// Window size handed to the sliding index, and treated as seconds in
        /// IsInMemoryDataRequired.
        /// </summary>
        private int _inMemoryInterval;
        protected ILogger _logger;
        protected MetricsAgentManager _metricsAgentManager;
        
        /// <summary>
        /// Maps an ID assigned by CounterIDMapCommon to the Id carried in the metadata; only
        /// InitializeCounterMetadata fills it and GetMetadataCounterId reads it.
        /// </summary>
        protected IDictionary<short, short> countersIDMap = new Dictionary<short, short>();
        /// <summary>
        /// Instance names registered in CreateCounters, kept so Dispose can release each one.
        /// </summary>
        protected IList<string> _counters = new List<string>();
        /// <summary>
        /// Each entry pairs a sample with a pending flag that stays true until PersistCounters
        /// handles it; null until IntializeCounters runs.
        /// </summary>
        protected SlidingIndex<MutableKeyValuePair<CounterData, bool>> _countersIndex;
        /// <summary>
        /// Prefix of every instance name built by GetCounterInstanceName.
        /// </summary>
        protected string sessionGuid = string.Empty;
        public CounterIDMap CounterIDMapCommon { get; set; } = new CounterIDMap();
        public List<Counter> CountersMetadata = new List<Counter>();
        protected PublisherVersion publisherVersion;
        #endregion

        /// <summary>
        /// A null or empty config ID gets a fresh GUID, so instance names of such sessions do not
        /// share a prefix with other sessions.
        /// </summary>
        public CounterSession(string cacheConfigId)
        {
            if (string.IsNullOrEmpty(cacheConfigId))
            {
                sessionGuid = System.Guid.NewGuid().ToString();
            }
            else
            {
                sessionGuid = cacheConfigId;
            }
        }

        #region Initilization methods



        /// <summary>
        /// Must be called before storing, reading or persisting data, since it creates the index
        /// those methods lock; calling it again replaces the index and discards buffered samples.
        /// </summary>
        public void IntializeCounters(int inmemoryInterval, ILogger logger, MetricsAgentManager metricsAgentManager)
        {
            this._inMemoryInterval = inmemoryInterval;
            this._countersIndex = new SlidingIndex<MutableKeyValuePair<CounterData, bool>>(_inMemoryInterval);
            this._logger = logger;
            _metricsAgentManager = metricsAgentManager;
        }

        #endregion

        #region Publish Metrics


        /// <summary>
        /// Walks the current window under the index lock and handles only flagged entries, clearing
        /// the flag of each one whether or not it was published, so a sample is published at most
        /// once. A sample is skipped without publishing when it has no metadata, when the shared ID
        /// map is null, or when CreateCounters has not yet run. Errors are logged, not rethrown.
        /// </summary>
        public void PersistCounters()
        {
            try
            {
                IEnumerator<MutableKeyValuePair<CounterData, bool>> counterIndexEnumerator = null;
                lock (_countersIndex)
                {
                    counterIndexEnumerator = _countersIndex.GetCurrentData(false);
                    while (counterIndexEnumerator.MoveNext())
                    {
                        if (counterIndexEnumerator.Current.Value == true)
                        {
                            CounterData counterData = counterIndexEnumerator.Current.Key;
                            if (CounterIDMapCommon != null && counterData.CounterMetadata != null)
                            {
                                string tempCounterName = CounterIDMapCommon.GetCounterName(counterData.CounterId);
                                // The name from the ID map plus the metadata category must
                                // normalize to the same string CreateCounters built from
                                // counter.Name, or the instance name will not match a registered
                                // one.
                                string counterDataName = GetCounterNameWithLiteral(tempCounterName, counterData.CounterMetadata.Category);

                                if (CountersMetaPersisted)
                                {
                                    string counterInstanceName = GetCounterInstanceName(counterDataName);
                                    PublishMetric(counterInstanceName, counterData);
                                }
                            }
                            counterIndexEnumerator.Current.Value = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("MetricServer", ex.ToString());
            }

        }
        /// <summary>
        /// The flag is checked and set under the CountersMetadata lock, so concurrent callers
        /// register each counter only once. Each metadata counter becomes one agent-manager
        /// instance named by the session prefix, a colon and the normalized counter name.
        /// </summary>
        public virtual void CreateCounters()
        {
            try
            {
                lock (CountersMetadata)
                    if (!CountersMetaPersisted)
                    {
                        foreach (var counter in CountersMetadata)
                        {
                            var counterDataName = GetCounterNameWithLiteral(counter.Name, counter.Category);
                            var counterInstanceName = GetCounterInstanceName(counterDataName);

                            _metricsAgentManager.InitalizeCounterInstance(counterInstanceName, counterDataName, counter);

                            _counters.Add(counterInstanceName);
                        }
                        CountersMetaPersisted = true;
                    }
            }
            catch (Exception ex)
            {
                _logger.Error("MetricServer", ex.ToString());
            }
        }
        /// <summary>
        /// Called by PersistCounters for each pending sample once counters exist; the base version
        /// does nothing.
        /// </summary>
        public virtual void PublishMetric(string instanceName, CounterData counterData)
        {
        }
        #endregion

        #region Manage Counters

        /// <summary>
        /// Accepts metadata only while CountersMetadata is empty, so later collections are ignored.
        /// The emptiness check happens outside the lock, but all additions happen under it. For the
        /// Cache category, two fixed counters are appended to the caller's collection before the
        /// copies are made, so they also end up in CountersMetadata.
        /// </summary>
        public void StoreCountersMetadata(CounterMetadataCollection counterMeta)
        {
            if (CountersMetadata.Count == 0)
            {
                try
                {
                    lock (CountersMetadata)
                    {
                        // Incoming samples later resolve their names through the IDs assigned
                        // here.
                        CounterIDMapCommon.AssignAndAddCounters(counterMeta.Counters);
                        if (counterMeta.Category == Publisher.Cache)
                        {
                            PopulateCacheCounters(counterMeta);
                        }
                        foreach (var counter in counterMeta.Counters)
                        {

                            Counter countData = new Counter
                            {                                
                                Category = counterMeta.Category,
                                Description = counter.Description,
                                Name = counter.Name,
                                Type = counter.Type
                            };

                            CountersMetadata.Add(countData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("MetricServer", ex.ToString());
                }
            }
        }
        /// <summary>
        /// Each sample takes the timestamp of its interval, and its key is cast to short to form
        /// the counter ID. Samples reach the index one interval at a time, all flagged pending.
        /// </summary>
        public virtual void StoreCountersData(string sessionId, CounterDataCollection counterData)
        {
            IList<CounterData> counterDatas = new List<CounterData>();
            for (int i = 0; i < counterData.Values.Count; i++)
            {
                IntervalCounterDataCollection data = counterData.Values[i];
                DateTime timeStamp = data.Timestamp;
                foreach (var counterDataCollection in data.Values)
                {
                    short counterId = (short)counterDataCollection.Key;
                    double rawValue = counterDataCollection.Value;
                    CounterData metricData = new CounterData
                    {
                        Data = rawValue,
                        CounterId = counterId,
                        Timestamp = timeStamp,
                    };

                    PopulateCounterMeta(metricData);

                    counterDatas.Add(metricData);
                }

                AddCountersDataToIndex(counterDatas);

                // The list is reused for the next interval; each element was already wrapped into
                // its own index entry.
                counterDatas.Clear();
            }
        }
        /// <summary>
        /// Matches by name: the sample's ID is turned into a name through CounterIDMapCommon and
        /// compared with each metadata name, and the first match wins. With no match, the sample's
        /// metadata is left unchanged.
        /// </summary>
        public void PopulateCounterMeta(CounterData counterData)
        {
            foreach (var counter in CountersMetadata)
            {
                if (counter.Name == CounterIDMapCommon.GetCounterName(counterData.CounterId))
                {
                    counterData.CounterMetadata = counter;
                    break;
                }
            }
        }
        /// <summary>
        /// Returns null when no buffered sample matches. Otherwise it groups matching samples by
        /// timestamp and pairs each value with the name of the metadata counter whose Id equals the
        /// sample ID translated through countersIDMap, or null if none has it. For example, sample
        /// ID 3 mapped to metadata Id 7 takes the name of the counter with Id 7.
        /// GetCountersMetadata may first load defaults.
        /// </summary>
        public Dictionary<DateTime, List<KeyValuePair<string, double>>> GetInMemoryData(IEnumerable<short> counterIds, DateTime? start, int limit)
        {
            List<CounterData> results;
            if (IsInMemoryDataRequired(start, counterIds,out results))
            {
                var metrics = GetCountersMetadata();

                List<CounterData> counterDatas = new List<CounterData>();
                counterDatas.AddRange(results);               
                return counterDatas
               .GroupBy(x => x.Timestamp)
               .ToDictionary(x => x.Key, data => data.Select(counterdata => new KeyValuePair<string, double>(metrics.Where(meta => meta.Id == GetMetadataCounterId(counterdata.CounterId)).Select(counter => counter.Name).FirstOrDefault(), counterdata.Data)).ToList());
            }
            return null;


        }
        /// <summary>
        /// IDs absent from countersIDMap are treated as already being metadata IDs.
        /// </summary>
        private short GetMetadataCounterId(short counterId)
        {
            short metadataId;
            return countersIDMap.TryGetValue(counterId, out metadataId) ? metadataId : counterId;
        }
        /// <summary>
        /// Loads defaults when nothing is stored. That path reads publisherVersion.Version, so
        /// publisherVersion must be set first.
        /// </summary>
        public IList<Counter> GetCountersMetadata()
        {
            if (CountersMetadata == null || CountersMetadata.Count == 0)
            {
                InitializeCounterMetadata(publisherVersion.Version);
            }
            return CountersMetadata;
        }

        /// <summary>
        /// Default-loading hook used by GetCountersMetadata; the base loads nothing, so the list
        /// stays empty.
        /// </summary>
        protected virtual void InitializeCounterMetadata(string version = null)
        { }
        /// <summary>
        /// Replaces the metadata list and both ID maps in one locked step. Each counter gets an ID
        /// from CounterIDMapCommon by name, and countersIDMap records that ID against the counter's
        /// own Id; when two counters resolve to the same ID, the first mapping is kept.
        /// </summary>
        protected virtual void InitializeCounterMetadata(IEnumerable<Counter>countersMeta ,Publisher publisher, string version = null)
        {
            lock (CountersMetadata)
            {
                CountersMetadata.Clear();
                countersIDMap.Clear();

                CounterIDMapCommon.Clear();
                CountersMetadata.AddRange(countersMeta);

                var counterMetadataCollection = CountersMetadata.Select(s => new CounterMetadata() { Category = s.Category,Description=s.Description,Name=s.Name,Type=s.Type }).ToList();

                CounterIDMapCommon.AssignAndAddCounters(counterMetadataCollection);
                foreach (var counter in countersMeta)
                {
                    var counterId = CounterIDMapCommon.GetCounerID(counter.Name);
                    var metadataId = counter.Id;
                    if (!countersIDMap.ContainsKey(counterId))
                        countersIDMap.Add(counterId, metadataId);
                }
            }
        }
        /// <summary>
        /// Entries added with persist false are skipped both by PersistCounters and by
        /// IsInMemoryDataRequired, which read only flagged entries.
        /// </summary>
        protected void AddCountersDataToIndex(IList<CounterData> counterDatas,bool persist=true)
        {
            lock (_countersIndex)
            {
                for (int i = 0; i < counterDatas.Count; i++)
                {
                    var data = new MutableKeyValuePair<CounterData, bool>()
                    {
                        Key = counterDatas[i],
                        Value = persist
                    };
                    this._countersIndex.AddToIndex(data);
                }

            }
        }

   
        /// <summary>
        /// Collects flagged samples whose ID is in counterIds and, when start is given, whose
        /// timestamp is at or after start. Returns true only when at least one sample is found.
        /// Because PersistCounters clears flags, samples it has already handled are not returned
        /// here.
        /// </summary>
        bool IsInMemoryDataRequired(DateTime? start, IEnumerable<short> counterIds,out List<CounterData> result)

        {
            result = null;
            lock (_countersIndex)
            {
                DateTime now = DateTime.UtcNow;
                // Both sides use UTC time, so the result does not depend on the machine's time
                // zone offset.
                if (now.Subtract(TimeSpan.FromSeconds(_inMemoryInterval)) <= DateTime.UtcNow)
                {
                    IEnumerator<MutableKeyValuePair<CounterData, bool>> data = _countersIndex.GetCurrentData(true);
                    result = new List<CounterData>();
                    while (data.MoveNext())
                    {
                        if (data.Current.Value == true)
                        {
                            CounterData counterData = data.Current.Key;
                            if (start.HasValue)
                            {
                                // now is reused to hold the sample's timestamp for the comparison
                                // with start.
                                now = counterData.Timestamp;
                                if (now >= start && counterIds.Contains(counterData.CounterId))
                                {
                                    result.Add(data.Current.Key);
                                }
                            }
                            else if (counterIds.Contains(counterData.CounterId))
                            {
                                result.Add(data.Current.Key);
                            }
                        }
                    }

                    if (result != null && result.Count > 0)
                        return true;
                }

            }
            return false;

        }

        /// <summary>
        /// Appends to and returns the same collection it receives, so the caller's collection gains
        /// the two counters.
        /// </summary>
        CounterMetadataCollection PopulateCacheCounters(CounterMetadataCollection counterMeta)
        {



            counterMeta.Counters.Add(CreateCounter("configured_servers_count", "Total number of configured servers", CounterType.RateOfCountPerSecond32, Publisher.Cache));
            counterMeta.Counters.Add(CreateCounter("total_cache_size", "Total size of the cache", CounterType.RateOfCountPerSecond32, Publisher.Cache));



            return counterMeta;
        }

        private CounterMetadata CreateCounter(string counterName, string description, CounterType type, Publisher publisher)
        {
            return new CounterMetadata
            {
                Name = counterName,
                Type = type,
                Description = description,
                Category = publisher
            };
        }


        #endregion

        #region Helper Methods




        /// <summary>
        /// Works on the already spaced name. Bridge adds bridge_ unless the name starts with
        /// bridge, BridgedCache and Client add their own suffix, and Cache adds caching_ only to
        /// names starting with bridge. Persistence and Lucene replace the ncache_ prefix entirely,
        /// and any other category gets ncache_ alone.
        /// </summary>
        string GetCounterLiteral(Publisher category, string name)
        {
            string literal = "ncache_";
            switch (category)
            {
                case Publisher.Bridge:
                    if (!name.ToLower().StartsWith("bridge"))
                        literal += "bridge_";
                    break;
                case Publisher.BridgedCache:
                    literal += "bridgedcache_";
                    break;
                case Publisher.Cache:
                    if (name.ToLower().StartsWith("bridge"))
                        literal += "caching_";
                    break;
                case Publisher.Client:
                    literal += "client_";
                    break;

                case Publisher.NCachePersistence:
                    literal = "persistence_";
                    break;
                case Publisher.NCacheLucene:
                    literal = "lucene_";
                    break;
            }


            return literal;

        }
        /// <summary>
        /// A name without spaces is split before each capital letter, so RequestsPerSec becomes
        /// Requests Per Sec, and a run of capitals is split letter by letter. Punctuation is then
        /// rewritten and the result lowercased. For example, Client with RequestsPerSec gives
        /// ncache_client_requests_per_sec, and Cache with Hits/sec gives ncache_hits_per_sec.
        /// </summary>
        protected string GetCounterNameWithLiteral(string name, Publisher category)
        {
            if (!name.Contains(" "))
                name = string.Concat((name.Select(x => char.IsUpper(x) ? " " + x.ToString() : x.ToString()))).TrimStart(' ');
            string literal = GetCounterLiteral(category, name);


            string counterName = (literal + name).Replace(" ", "_").Replace("#", "").Replace("/", "_per_").Replace("(", "").Replace(")", "").Replace("-", "_").Replace("%", "percent").ToLower();

            // Collapses doubles left by removed characters; for example, Cache with # Items yields
            // ncache__items, which becomes ncache_items.
            counterName = counterName.Contains("__") ? counterName.Replace("__", "_") : counterName;

            return counterName;
        }
        /// <summary>
        /// Produces the session GUID, a colon and the normalized name; CreateCounters and
        /// PersistCounters both rely on this exact form.
        /// </summary>
        protected string GetCounterInstanceName(string counterName)
        {
            return string.Format("{0}:{1}", this.sessionGuid, counterName);
        }

        #endregion


        /// <summary>
        /// GetParamsList is called once for each registered instance being released.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_counters)
            {
                foreach (string instanceName in _counters)
                    _metricsAgentManager.DiposeCounterInstance(instanceName, GetParamsList());
            }
        }
        /// <summary>
        /// Label values passed along when each instance is disposed; the concrete session supplies
        /// them.
        /// </summary>
        protected abstract List<string> GetParamsList();
    }
}
