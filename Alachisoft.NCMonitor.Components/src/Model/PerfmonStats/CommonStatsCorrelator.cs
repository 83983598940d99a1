/*
 * Shares one perfmon collector among all callers that ask for the same node, counter, category,
 * instance and runtime context. Registration builds a lowercased key and, on first use, creates a
 * WebPerfmonStatsCollector or PerfmonStatsCollector and adds it to the cluster manager's polling.
 * It then subscribes the caller's callback and hands back a RegisterationToken. Unregistering with
 * that token removes the callback; once no value callback is left, it disposes the collector,
 * removes its polling task and drops its key. All access to the collector dictionary happens under
 * one lock object.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.Util;
using Alachisoft.NCMonitor.Components.Model.Management;
using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCMonitor.Components.Model.PerfmonStats
{
    #region CommonStatsCorrelator

    /// <summary>
    /// Class that maintains all the stats collectors and one of each type
    /// This responds keeping counters at single place and returns the handle to used stats collector
    /// for registered callbacks.
    /// A node only can have one of the component and one callback will registered with only one of the
    /// collector in case the same state request comes for a collector from different source.
    /// 
    /// Note: Ideally, this should be implemented as Factory to create and pass the handle to newly created
    /// collector but here the implementation is bit tricky due to events.
    /// </summary>
    public  class CommonStatsCorrelator
    {
        /// <summary>
        /// Process-wide instance; the derived client correlator keeps its own separate instance and
        /// dictionary.
        /// </summary>
        private static CommonStatsCorrelator s_instance = new CommonStatsCorrelator();
        /// <summary> Lock object. Used to check the state of all the stats collectors</summary>
        private object _lock = new object();
        /// <summary>
        /// Keyed by the lowercased id from GetPerfmonStatsCollector; the same key is stored in the
        /// collector's TaskId and in each token.
        /// </summary>
        private Dictionary<string, CommonStatsCollectorBase> _statsCollectors = new Dictionary<string, CommonStatsCollectorBase>();
        /// <summary>
        /// Read only when a collector is created, so changing IfSourceIP later does not affect
        /// existing collectors.
        /// </summary>
        protected bool sourceIP = true;
        protected object Lock { get { return _lock; } }
        public bool IfSourceIP
        {
            get
            {
                return sourceIP;
            }

            set
            {

                sourceIP = value;
            }
        }
        public static CommonStatsCorrelator Instance { get { return s_instance; } }

        protected Dictionary<string, CommonStatsCollectorBase> StatsCollectors
        {
            get { return _statsCollectors; }
        }

        private event ErrorMessage _errorMessage;

        public event ErrorMessage OnErrorMessage
        {
            add { _errorMessage += value; }
            remove { _errorMessage -= value; }
        }

        /// <summary>
        /// Handle returned to a registering caller; it records the collector key and the value
        /// callback, the two things that unregistering needs.
        /// </summary>
        public class RegisterationToken
        {
            private CommonStatsCorrelator _correlator;

            public CommonStatsCorrelator Correlator
            {
                get { return _correlator; }
            }

            public RegisterationToken(CommonStatsCorrelator correlator)
            {
                this._correlator = correlator;
            }
            /// <summary> unique String identity of a collector. </summary>
            string _id;
            public string ID
            {
                get { return _id; }
                set { _id = value; }
            }

            /// <summary> Callback held by the collector. </summary>
            PerfStatsCollected _statsCollCallaback;
            public PerfStatsCollected Callback
            {
                get { return _statsCollCallaback; }
                set { _statsCollCallaback = value; }
            }
        }

        #region [ REGISTER 1 ]
        /// <summary>
        /// GetPerfmonStatsCollector takes the same lock again, which Monitor allows on the same
        /// thread. Holding the lock across lookup and subscription keeps a concurrent unregister
        /// from removing the collector in between.
        /// </summary>
        public RegisterationToken RegisterForPerfmonStats(Node node, string instance, string counter, string category, 
            PerfStatsCollected onPerfmonStatsCollectedCallback, RtContextValue cacheContext, ClusterManager clusterManager)
        {   
            CommonStatsCollectorBase statsCollector = null;
            lock (_lock)
            {
                statsCollector = GetPerfmonStatsCollector(node, instance, counter, category, cacheContext, clusterManager);
                statsCollector.OnPerfmonUpdateEvent += onPerfmonStatsCollectedCallback;
                RegisterationToken token = new RegisterationToken(this);
                token.ID = statsCollector.TaskId;
                token.Callback = onPerfmonStatsCollectedCallback;
                return token;
            }
        }

        private CommonStatsCollectorBase GetPerfmonStatsCollector(Node node, string instance, string counter, string category,
            RtContextValue cacheContext, ClusterManager clusterManager)
        {
            string id;
            ServerNode serverNode = node as ServerNode;
            if (serverNode != null && serverNode.IsReplica)
                id = node.Address.IpAddress?.ToString() + "-replica" + ":" + category + ":" + counter + ":" + instance + ":" + cacheContext.ToString();
            else
                id = node.Address.IpAddress?.ToString() + ":" + category + ":" + counter + ":" + instance + ":" + cacheContext.ToString();

            id = id.ToLower();

            CommonStatsCollectorBase statsCollector = null;
            lock (_lock)
            {
                if (_statsCollectors.ContainsKey(id))
                {
                    statsCollector = _statsCollectors[id];
                }
                else
                {
                    // Only the WEB and NCACHE contexts create a collector; both copy the current
                    // sourceIP setting into it.
                    if (cacheContext == RtContextValue.WEB)
                    {
                        statsCollector = new WebPerfmonStatsCollector(node, counter, category, instance, clusterManager);
                        statsCollector.StatsThroughIP = sourceIP;
                    }
                    else if(cacheContext == RtContextValue.NCACHE)
                    {
                        statsCollector = new PerfmonStatsCollector(node, counter, category, instance);
                        statsCollector.StatsThroughIP = sourceIP;

                    }
                    statsCollector.TaskId = id;
                    _statsCollectors.Add(id, statsCollector);
                    // Polling starts only for a newly created collector; a reused collector was
                    // already scheduled when it was created.
                    clusterManager.PollingManager.AddPollingTask(statsCollector);
                }
                // Runs for reused collectors too, so the correlator's handler is attached once per
                // lookup.
                statsCollector.OnErrorMessageUpdateEvent += new ErrorMessage(OnPerfmonErrorMessage);
            }
            return statsCollector;
        }
        #endregion

        #region [ REGISTER 2 ]

        /// <summary>
        /// Same as the first registration, but also subscribes an exception callback. The token
        /// does not carry that callback, so unregistering leaves it attached to the collector.
        /// </summary>
        public RegisterationToken RegisterForPerfmonStats(Node node, string instance, string counter, string category,
            PerfStatsCollected onPerfmonStatsCollectedCallback, PerfmonStatsCollectorException onPerfmonStatsCollectorException,
            RtContextValue cacheContext, ClusterManager clusterManager)
        {
            CommonStatsCollectorBase statsCollector = null;
            lock (_lock)
            {
                statsCollector = GetPerfmonStatsCollector(node, instance, counter, category, cacheContext, clusterManager);
                statsCollector.OnPerfmonUpdateEvent += onPerfmonStatsCollectedCallback;
                statsCollector.OnPerfmonStatsCollectorException += onPerfmonStatsCollectorException;
                RegisterationToken token = new RegisterationToken(this);
                token.ID = statsCollector.TaskId;
                token.Callback = onPerfmonStatsCollectedCallback;
                return token;
            }
        }

        #endregion

        /// <summary>
        /// Forwards collector errors to OnErrorMessage subscribers; does nothing when none are
        /// attached.
        /// </summary>
        public void OnPerfmonErrorMessage(string machine, Exception exception)
        {
            if (_errorMessage != null)
                _errorMessage(machine, exception);
        }

        /// <summary>
        /// Unknown ids are ignored. The collector is torn down only when its value event has no
        /// subscribers left. A collector shared by two registrations therefore survives the first
        /// unregister and is torn down on the second.
        /// </summary>
        public void UnregsiterForPerfmonStats(RegisterationToken token, ClusterManager clusterManager)
        {
            lock (_lock)
            {
                if (_statsCollectors.ContainsKey(token.ID))                
                {
                    CommonStatsCollectorBase collectorBase = _statsCollectors[token.ID];
                    collectorBase.OnPerfmonUpdateEvent -= token.Callback;
                    if (collectorBase.PerfmonUpdateEvent == null)
                    {
                        // Marks the collector disposed before removing its polling task, so any
                        // later CollectStats call returns without raising events.
                        collectorBase.Disposed = true;
                        clusterManager.PollingManager.RemovePollingTask(collectorBase.TaskId);
                        _statsCollectors.Remove(token.ID);
                    }
                }
            }
        }
    }
    #endregion
}
