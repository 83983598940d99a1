using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.MetricServer.MetricsAgents;
using Alachisoft.NCache.MetricServer.Sessions;
using Alachisoft.NCache.MetricServer.MetricsSessions;
using Alachisoft.NCache.MetricServer.Sessions.MetricsSessions;
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using System.Threading;
using System.Reflection;
using Alachisoft.NCache.Common.Util;


namespace Alachisoft.NCache.MetricServer
{
    /// <summary>
    /// Manages all Metric capture Session including cache, client and bridge sessions
    /// Responsible for creating and removing sessions 
    /// also contains publish methods to persist metrics for all the sessions and initiates persistor 
    /// to persist all the sessions periodically
    /// </summary>
    public class SessionManager : IDisposable
    {
        private NCacheLogger _logger;

        private Thread _metricsPublisher;

        /// <summary>
        /// Static, so it is shared by every SessionManager in the process; the constructor resets
        /// it to false.
        /// </summary>
        private static bool _isLoaded;

        /// <summary>
        /// Manages the lifecycle of all metric agents implementations
        /// </summary>
        private MetricsAgentManager _metricsAgentManager;

        /// <summary>
        /// Mangages the session id associated for all the processes like caches or clients connected to the FOC
        /// </summary>
        public SessionIdManager SessionIdManager { get;} = new SessionIdManager();

        private readonly string _CurrentDatabaseVersion = "1.0.0";

        private bool _isPersistanceEnabled = true;

        /// <summary>
        /// Sleep time of the background loop between persist and expiry passes.
        /// </summary>
        private readonly int _persistanceInterval = ServiceConfiguration.MetricServerPersistanceInterval;
      
        private readonly object _clientSessionLock = new object();

        /// <summary>
        /// Synchronized Index  of all the active Metric capture sessions together with unique session ids
        /// </summary>        
        public IDictionary<string, MetricsSession> Index { get; set; } = new Dictionary<string, MetricsSession>();

        public SessionManager(NCacheLogger logger)
        {
            _isLoaded = false;
            _logger = logger;
            _metricsAgentManager = new MetricsAgentManager();
            Intialize();
        }
        
        /// <summary>
        /// Resolves only System.ComponentModel.Annotations by simple name; other assemblies return
        /// null so normal resolution continues, and load failures are ignored.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName currentAssesmblyName = new AssemblyName(args.Name);
            try
            {
                if (currentAssesmblyName.Name == "System.ComponentModel.Annotations")
                    return Assembly.Load(currentAssesmblyName.Name);
            }
            catch {}
            return null;
        }

        /// <summary>
        /// It initializes all the configured metrics agents [Prometheus, Snmp] 
        /// It also initializes the session metrics persistor to persist all the active sessions periodically
        /// </summary>
        public void Intialize()
        {
            // Hooked before the agents start so their dependencies can resolve on first use. Each
            // call adds the handler again.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            if (ServiceConfiguration.EnablePrometheusMonitoring)
            {
                _isPersistanceEnabled = true;
                //Intilaizing Prometheus agent aka Promethues exporter and starting the http server
                MetricsAgents.PrometheusAgent agent = new MetricsAgents.PrometheusAgent();
                agent.Initialize(_logger);
                agent.Start();

                //Appending Promethieus agent to the list of other configured agents for the monitoring or metric capture 
                _metricsAgentManager.AddMetricsAgent(agent);
            }

            if (ServiceConfiguration.EnableSnmpMonitoring)
            {
                _isPersistanceEnabled = true;
                MetricsAgents.Snmp.SnmpAgent agent = new MetricsAgents.Snmp.SnmpAgent();
                agent.Initialize(_logger);
                agent.Start();

                _metricsAgentManager.AddMetricsAgent(agent);
            }

            // The background thread is started at most once per manager, and is kept when
            // Intialize runs again.
            if (_isPersistanceEnabled && _metricsPublisher == null)
            {
                _metricsPublisher = new Thread(new ThreadStart(DoBackgroundTasks))
                {
                    IsBackground = true,
                    Name = "MetricsPublisher"
                };
                _metricsPublisher.Start();
            }
        }

        /// <summary>
        /// Creates the client session associated with client capture publish with unique session id 
        /// and initializes the metric agents for the designated session
        /// These client sessions will be used to publish the metric by spawning publishers for the each metric agent
        /// e.g Prometheus agent has a dedicated publisher that publishes metric to the Prometheus server periodically
        /// </summary>
        /// <param name="sessionId">unique session id associated with the client session</param>
        /// <param name="version">version of the Api used to be able to support multiple concurrent versions of the Clients</param>
        /// <param name="clientMeta">metadata about the client with all the associated instances and counters</param>
        /// <returns></returns>
        private ClientSession CreateClientSession(string sessionId, string version, DataModel.Client clientMeta)
        {
            ClientSession session = null;
      
            // Only session creation is serialized here; adding the session to Index happens under
            // the Index lock in the caller.
            lock (_clientSessionLock)
            {
                //Client session
                session = new ClientSession(sessionId, clientMeta)
                { 
                    Version = version
                };

                session.Initialize(_logger, _metricsAgentManager);
            }
         
            return session;
        }

        
        public MetricsSession GetOrCreateClientSession(string sessionId, string version = null ,
            DataModel.Client clientMeta = null)
        {
            lock (Index)
            {
                // An existing session is kept, so later client metadata for the same id does not
                // replace the metadata stored earlier.
                if (!Index.ContainsKey(sessionId))
                {
                    Index[sessionId] = CreateClientSession(sessionId, version, clientMeta);
                }
            }
            // Read outside the lock; it can throw if the session is expired between the insert and
            // this read.
            return Index[sessionId];
        }

        /// <summary>
        /// Creates a bridge session associated bridge capture publish with unique session id 
        /// and initializes the metric agents for the designated session
        /// These bridge sessions will be used to publish metrics using the metric agents
        /// </summary>
        /// <param name="sessionId">unique session id associated with the bridge session</param>
        /// <param name="version">version of the Api used to be able to support multiple concurrent versions of the Clients</param>
        /// <param name="bridgeMetadata">metadata about the bridge with all the associated instances and counters</param>
        /// <returns></returns>
        public MetricsSession CreateBridgeSession(string sessionId, string version, DataModel.Bridge bridgeMetadata = null)
        {

            // A null session id is stored under the empty key, so all id-less bridges share one
            // session.
            string key = sessionId ?? "";

            lock (Index)
            {
                // Unlike the other kinds, a bridge session is always replaced: the old one is
                // disposed first so its counters leave the agents before the new one registers
                // them.
                if (Index.TryGetValue(key, out MetricsSession session))
                {
                    session.Dispose();

                    Index.Remove(key);
                }
                //Bridge session
                BridgeSession bridgeSession = new BridgeSession(sessionId, bridgeMetadata);
                bridgeSession.Initialize(_logger, _metricsAgentManager);

                Index[key] = bridgeSession;
            }

            // Read after leaving the lock, so a concurrent expiry could remove the entry in
            // between.
            return Index[key];
        }

        /// <summary>
        /// Creates a bridged cache session associated with cache running on Mono NCache server 
        /// and initializes the metric agents for the designated session
        /// These bridged cache sessions will be used to publish metrics using the metric agents
        /// </summary>
        /// <param name="sessionId">unique session id associated with the cache running on Mono</param>
        /// <param name="version">version of the Api used to be able to support multiple concurrent versions of the Clients</param>
        /// <param name="bridgedCacheMetadata">metadata about the bridged cache with all the associated instances and counters</param>
        /// <returns></returns>
        public MetricsSession GetOrCreateBridgedCacheSession(string sessionId, string version, DataModel.BridgeCache bridgedCacheMetadata = null)
        {

            string key = sessionId ?? "";

            lock (Index)
            {
                // Existing bridged cache sessions are kept, so later metadata for the same id has
                // no effect on them.
                if (!Index.ContainsKey(key))
                {
                    BridgedCacheSession bridgedCacheSession = new BridgedCacheSession(sessionId, bridgedCacheMetadata)
                    {
                        Version = version
                    };
                    bridgedCacheSession.Initialize(_logger, _metricsAgentManager);

                    Index[key] = bridgedCacheSession;
                }
                return Index[key];
            }
        }

        /// <summary>
        /// Creates the Cache session associated with cache capture publish with unique session id 
        /// and initializes the metric agents for the designated session
        /// These cache sessions will be used to publish the metric by spawning publishers for the each metric agent
        /// e.g Prometheus agent has a dedicated publisher that publishes metric to the Prometheus server periodically
        /// </summary>
        /// <param name="sessionId">unique session id associated with the cache session</param>
        /// <param name="cacheMetadata">metadata about the cache with all the associated instances and counters</param>
        /// <param name="version">version of the Api used to be able to support multiple concurrent versions of the Clients</param>
        /// <returns></returns>
        public MetricsSession GetOrCreateCacheSession(string sessionId, DataModel.CacheConfig cacheMetadata= null, string version = null)
        {
            string key = sessionId ?? "";

            lock (Index)
            {
                // The first metadata wins; later metadata for the same id does not rebuild the
                // cache session.
                if (!Index.ContainsKey(key))
                {
                    CacheSession cacheSession = new CacheSession(sessionId, cacheMetadata, version);
                    cacheSession.Initialize(_logger, _metricsAgentManager);
                    Index[key] = cacheSession;
                }
                return Index[key];
            }
        }


        /// <summary>
        /// Checks if the write was made recently to the session or the metric are being actively published
        /// </summary>
        /// <param name="sessionId">session id of the cache</param>
        public bool IsWriteActive(string sessionId)
        {
            lock (Index)
            {
                if (Index.ContainsKey(sessionId))
                {
                    return Index[sessionId].IsWriteActive();
                }
                return false;
            }
        }
        
        /// <summary>
        /// Checks if the read was made recently to the session or thay any queries are being made by the prometheus server about metric data
        /// </summary>
        /// <param name="sessionId">session id of the cache</param>
        public bool IsReadActive(string sessionId)
        {
            lock (Index)
            {
                if (Index.ContainsKey(sessionId))
                {
                    return Index[sessionId].IsReadActive();
                }
                return false;
            }
        }

        /// <summary>
        /// Check if the session is expired and all the metric agent has unregistered all the associated counters
        /// </summary>
        /// <param name="sessionId">session id of the cache</param>
        public bool IsExpired(string sessionId)
        {
            lock (Index)
            {
                if (Index.ContainsKey(sessionId))
                {
                    return Index[sessionId].IsExpired();
                }
                // An unknown session counts as expired.
                return true;
            }
        }

        /// <summary>
        /// Returns the time at which last publishing call was made 
        /// </summary>
        /// <param name="sessionId">session id of the cache</param>
        public DateTime? LastUpdateTime(string sessionId)
        {
            lock (Index)
            {
                if (Index.ContainsKey(sessionId))
                {
                    return Index[sessionId].LastWriteTime;
                }
                return null;
            }
        }

        /// <summary>
        /// This method expires the given inactive sessions
        /// When the session is expired, all the associated counters from the 
        /// metric agents are unregistered and the resources are deallocated
        /// </summary>
        /// <param name="metricsSessions"></param>
        public void ExpireInActiveSessions(List<string> metricsSessions)
        {
            // The whole batch runs under the Index lock, so publishers wait while the sessions are
            // disposed.
            lock (Index)
            {
                try
                {
                    // Move and Remove Expired sessions
                    foreach (var sessionId in metricsSessions)
                    {

                        MetricsSession session;

                        if (Index.TryGetValue(sessionId, out session))
                        {
                            // Disposed before removal so the agents drop the session's counters
                            // while it is still indexed.
                            session.Dispose();

                            Index.Remove((sessionId));

                        }
                    }
                }
                catch (Exception e)
                {
                    // One failure ends the rest of the batch; the sessions not yet removed are
                    // tried again on a later pass if still expired.
                    _logger.Error("MetricServer SM", "Unable to Expire Session" + "\n" + e.ToString());
                }
            }

        }

        private void RemoveClientSession()
        {
            // Not yet required
        }

        private void RemoveBridgeSession()
        {
            // Not yet required
        }

        private void RemoveCacheSession()
        {
            // Not yet required
        }
        
        /// <summary>
        /// Adds all the counter data to the session of the publisher and to the metric agents
        /// </summary>
        /// <param name="sessionId">unique session ID associated with one publisher or client</param>
        /// <param name="data">the data object to be added to all metric agents</param>
        public Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult PublishCountersData(string sessionId, CounterDataCollection data)
        {

            // The raw id is mapped to a process id together with the data, and the same mapping is
            // used for the metadata calls, so both reach the same session.
            string processID = SessionIdManager.GetSessionId(sessionId, data);

            MetricsSession session = GetSession(processID);

            if (session == null)
            {
                // Unknown session: the publisher has to send its client id again before data is
                // accepted.
                return Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult.ResendClientId;
            }
            else
            {
                return PublishCountersData(session, data);
            }
        }

        /// <summary>
        /// Publishes Cache Metadata. Adds the cache session to the SessionManager
        /// </summary>
        public void PublishCacheMetadata(string sessionId, string version, CacheMetaData cacheMeta)
        {
            DataModel.CacheConfig cacheMetadata = DataModel.CacheConfig.FromCacheMetaData(cacheMeta);

            string processID = SessionIdManager.GetSessionId(sessionId, cacheMeta);

            // For cache server - Local Cache
            CacheSession session = GetOrCreateCacheSession(processID,cacheMetadata, version) as CacheSession;

            // Version is overwritten even on an existing session, so it always reflects the latest
            // metadata call.
            session.Version = version;
        }
        
        /// <summary>
        /// Publishes Client Metadata. Adds session and session index associated with this client instance
        /// </summary>
        public void PublishClientMetadata(string sessionId, string version, ClientMetaData clientMeta)
        {

            // Create Client Session
            DataModel.Client clientMetadata = DataModel.Client.FromClientMetaData(clientMeta);

            //client metadata file may be junk and might be created by a date different than the data being captured currently, 
            //it has been decided that it is the session id should also be recorded when the metadata is being recorded
            clientMetadata.SessionId = sessionId;

            string processID = SessionIdManager.GetSessionId(sessionId, clientMeta);

            ClientSession session = GetOrCreateClientSession(processID, version, clientMetadata) as ClientSession;

            session.Version = version;
        }

        /// <summary>
        /// Publishes Bridge Metadata. Adds bridge session and session index associated with each bridge was added to the SessionManager
        /// </summary>
        public void PublishBridgeMetadata(string sessionId, string version, BridgeMetaData bridgeMeta)
        {
            // Create Bridge Session
            DataModel.Bridge bridgeMetadata = DataModel.Bridge.FromBridgeMetaData(bridgeMeta);

            string processID = SessionIdManager.GetSessionId(sessionId, bridgeMeta);

            BridgeSession session = CreateBridgeSession(processID, version, bridgeMetadata) as BridgeSession;

            session.Version = version;
        }


        public void PublishBridgedCacheMetadata(string sessionId, string version, BridgeCacheMetaData clientMeta)
        {
            // Create Bridged Cache Session
            DataModel.BridgeCache bridgedCacheMetadata = DataModel.BridgeCache.FromBridgedCacheMetaData(clientMeta);

            string processID = SessionIdManager.GetSessionId(sessionId, clientMeta);

            BridgedCacheSession session = GetOrCreateBridgedCacheSession(processID, version, bridgedCacheMetadata) as BridgedCacheSession;

            session.Version = version;
        }

        /// <summary>
        /// Publishes the Counter Metadata which transalates into new counters being added to the Metric agents
        /// </summary>
        /// <param name="sessionId">the id of the session to be associated with the published data</param>
        /// <param name="counterMeta">the collection of counters to be added to the session</param>
        public void PublishCountersMetadata(string sessionId, CounterMetadataCollection counterMeta)
        {

            string processID = SessionIdManager.GetSessionId(sessionId, counterMeta);
            MetricsSession session = GetSession(processID);

            if (session != null)
            {
                // Counter metadata is stored first, then CreateCounters registers the new counters
                // with the agents.
                session.AddCountersMetadata(counterMeta);
                session.CreateCounters();
            }
        }

        /// <summary>
        /// Publishing all the counter data for all the Metadata Counters
        /// </summary>
        /// <param name="session">the session to be associated with the published data</param>
        /// <param name="counterData">the collection of counter data to be added to the session and metric agents</param>
        private Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult PublishCountersData(MetricsSession session, CounterDataCollection counterData)
        {
            // Data is refused until the session's metadata is persisted, and the publisher is
            // asked to resend its metadata.
            if (!session.IsMetadataPersisted)
            {
                return Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult.ResendClientMetadata;
            }

            session.AddCountersData(session.SessionId, counterData);

            return Common.Monitoring.MetricsServer.PublishingData.PublishCountersDataResult.Success;
        }

        /// <summary>
        /// This method is initiated on the thread that periodically pesists all the active sessions
        /// It also expires all the expired sessions on the preset interval
        /// The interval can be set using the service configuration.
        /// </summary>
        public void DoBackgroundTasks()
        {
            try
            {
                
                List<string> expiredSessions = new List<string>();

                while (_isPersistanceEnabled)
                {
                    try
                    {
                        // Sleeps first, so the first persist runs one interval after startup.
                        // Interrupt from Dispose wakes the sleep and ends the loop.
                        Thread.Sleep(_persistanceInterval);
                        MetricsSession session = null;
                        ICollection<string> sessions = new List<string>();
                        lock (Index)
                        {
                            // With no sessions the loop goes straight to the next sleep.
                            if (Index.Count != 0)
                            {
                                foreach (string sesId in Index.Keys)
                                {
                                    // Ids are copied under the lock so persisting, which can be
                                    // slow, runs without holding Index.
                                    sessions.Add(sesId);
                                }
                            }
                            else
                            {
                                // do nothing
                                continue;
                            }
                        }

                        foreach (string id in sessions)
                        {
                            try
                            {
                                bool sessionExists = false;

                                lock (Index)
                                {
                                    // The session may have been removed since the ids were copied,
                                    // so each is looked up again.
                                    sessionExists = Index.TryGetValue(id, out session);
                                }

                                if (sessionExists)
                                {
                                    // Persisted before the expiry check, so an expiring session
                                    // still saves its last state.
                                    session.Persist();

                                    if (session.IsExpired())
                                    {
                                        expiredSessions.Add(id);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one session is logged and the pass continues with
                                // the others.
                                _logger.Error("SM MetricServer", " Unable to persist Session: " + id + "\n" + e.ToString());
                            }
                        }
                        ExpireInActiveSessions(expiredSessions);
                        // Cleared after every pass so an id is not expired twice.
                        expiredSessions.Clear();
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (Exception exc)
                    {
                        // Any other error is logged and the loop keeps running until persistence
                        // is disabled.
                        _logger.Error("SM MetricServer Persistor", exc.ToString() ?? "");
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            // Log as information
            }
            catch(ThreadAbortException)
            { 
            // Log as information
            }
            catch(Exception e)
            { 
            _logger.Error("SM MetricServer Persistor", " Persistor Stopped due to\n" + e.ToString());
            }
        }

        public void Dispose()
        {
            try
            {
                // Cleared first so the loop exits even if the thread is not sleeping when
                // interrupted.
                _isPersistanceEnabled = false;
                if (_metricsPublisher != null && _metricsPublisher.IsAlive)
                {
                    _metricsPublisher.Interrupt();
                }
                // Sessions are not disposed here; only the agents are shut down.
                this._metricsAgentManager.Dispose();
            }
            catch (Exception)
            {
                // Log as information
            }
        }

        private MetricsSession GetSession(string sessionId)
        {
            MetricsSession session = null;

            // A null id maps to the empty key, matching how the sessions were stored.
            string _sessionId = sessionId ?? "";

            lock (Index)
            {
                Index.TryGetValue(_sessionId, out session);
            }
            return session;
        }
    }
}
