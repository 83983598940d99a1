/*
 * Reads one counter value per poll from a cache server and publishes it to subscribers. The
 * constructor marks replica server nodes and names the statistics instance with a -replica suffix.
 * Initialize asks the server whether it exposes custom counters. CollectStats reads the value
 * through CacheServer, and fetches that flag itself when Initialize did not set it. Failures
 * publish a zero value plus an exception event, and only the first one is logged for each
 * collector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Util;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    #region PerfmonStatsCollector

    public class PerfmonStatsCollector : CommonStatsCollectorBase
    {
        /// <summary>
        /// Static, so every collector shares it; together with counterNameFlag it decides whether
        /// an Initialize failure is rethrown.
        /// </summary>
        protected static bool exceptionFlag = true;
        protected static bool counterNameFlag = false;
        protected PerformanceStatistics _statistics;
        protected bool exceptionOccured;
        protected IList<string> oids;
        /// <summary>
        /// Static: the name of the counter most recently initialized by any collector.
        /// </summary>
        private static string lastCounterName = null;
        /// <summary>
        /// Null until the server has been asked; CollectStats relies on that null to ask lazily.
        /// </summary>
        protected bool? _customCounters;
        protected bool _isReplica;

        /// <summary> 
        /// Constructor that only accept a unique instance of node. 
        /// Accepting the node as parameter also enables the module to support perfmon counters for non-cache types in future.
        /// </summary>
        /// <exception cref="ArgumentNullException">Throws when the node is null.</exception>

        public PerfmonStatsCollector(Node node, string counter, string category, string instance)
            : base(node, counter, category, instance)
        {
            ServerNode _node = node as ServerNode;
            if (_node != null)
                _isReplica = _node.IsReplica;

            // Replica statistics carry the instance name with -replica appended, so subscribers
            // can tell them apart from the main cache's values.
            if (_isReplica)
                _statistics = new PerformanceStatistics(instance + "-replica", counter, category);
            else
                _statistics = new PerformanceStatistics(instance, counter, category);
        }

        /// <summary>
        /// The JvCache category skips initialization entirely. The ip resolved below is used only
        /// in the error message.
        /// </summary>
        public override void Initialize()
        {
            // Pinging JV Cache is a trick to handle clients caches' graph you cannot ping it
            if (_category == "JvCache")
                return;

            string ip;
            if (statsThroughIP)
                ip = _node.Address.IpAddress.ToString();
            else
                ip = DnsCache.Instance.ResolveAddress(_node.Address.IpAddress);
            try
            {
                // A change of counter name re-arms the rethrow below, so the first failure for
                // each new counter name is reported.
                if (lastCounterName != _name)
                {
                    lastCounterName = _name;
                    counterNameFlag = true;
                }

                //Initializing the some variables

                CacheServer server = ClusterManager.Instance.GetCacheServer(_node.Address.IpAddress.ToString());
                this._customCounters = server.GetCountersInfo();

                if (!(bool)(_customCounters) && _isReplica && (_category.Contains("NCache")))
                    string.Concat(_instance, "-replica"); // perfmon name for all replica counters are different from main caches
            }
            catch (Exception ex)
            {
                // Only the first failure after start-up, or after a counter-name change, is
                // rethrown, and rethrowing clears both flags. Later failures are swallowed,
                // leaving _customCounters null for CollectStats to retry.
                if (exceptionFlag || counterNameFlag)
                {
                    exceptionFlag = false;
                    counterNameFlag = false;

                    throw new Exception(ex.Message + ". Can not access (category) '" +
                                        _category + "' (counter name) '" + _name + "' for node '" + ip +
                                        "' of " + _instance);
                }
            }
        }

        protected override void CollectStats()
        {
            if (!Disposed)
            {
                // JvCache collectors always report 0 without contacting a server.
                if(_category == "JvCache")
                {
                    _statistics.Value = 0.0f;
                    RaiseEvent(_statistics);
                    return;
                }

                try
                {
                    CacheServer server = ClusterManager.Instance.GetCacheServer(_node.Address.IpAddress.ToString());

                    // Covers an Initialize that failed before setting the flag; the server is
                    // asked here instead.
                    if (!(_customCounters.HasValue))
                    {
                        this._customCounters = server.GetCountersInfo();
                    }

                    // When the server reports no custom counters, Value is left as it was, and the
                    // previous value (0 at first) is raised again.
                    if (this._customCounters.Value)
                    {

                        // The replica flag is passed only for a replica node reading a counter
                        // that CounterUtil classifies as a replica counter; otherwise false is
                        // passed.
                        if (_isReplica && Alachisoft.NCache.Common.Util.CounterUtil.IsReplicaCounter(this._name) == true)
                            _statistics.Value = (float)server.GetCounterValue(this._name, this._statistics.Category, this._isReplica);
                        else
                            _statistics.Value = (float)server.GetCounterValue(this._name, this._statistics.Category, false); // the 'isReplica' param will only be considered for NCache Cache Server counters
                    }

                    RaiseEvent(_statistics);
                }
                catch (Exception e)
                {
                    // Subscribers still get a value of 0 for this poll, and the exception goes to
                    // the exception event.
                    _statistics.Value = 0.0f;
                    RaiseEvent(_statistics);
                    RaisePerfmonStatsCollectorExceptionEvent(_statistics, e);

                    // Only the first failure of this collector is written to the log; later ones
                    // are still raised as events.
                    if (!exceptionOccured)
                    {
                        ErrorLogger.WriteToLog(e);
                        exceptionOccured = true;
                    }
                }
            }
        }
    }
    #endregion
}
