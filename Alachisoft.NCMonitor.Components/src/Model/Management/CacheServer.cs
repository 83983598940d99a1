/*
 * Wraps a remote monitoring connection to one cache server host and exposes its statistics, node
 * lists, NIC lookups, event log, API logging and performance counter queries as typed calls. The
 * host name or IP and a TCP port are fixed at construction, and the port may come from the
 * registry. Connect then builds a RemoteMonitorServer, binds it to a cache and keeps it in
 * _server. Most query methods bind a cache lazily while _cacheId is still null, choosing between
 * their cacheId argument and the current ClusterManager's name. They then forward to _server and
 * copy any returned array into a list. When _server is null, queries return null, 0.0 or false
 * instead of calling out.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

using MC = Alachisoft.NCache.Common.Monitoring;
using System.Reflection;
using System.Net;
using Alachisoft.NCMonitor.Components.Model.Management.RPC;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Common.RPCFramework;

namespace Alachisoft.NCMonitor.Components.Model.Management
{   
    public class CacheServer : IDisposable
    {
        /// <summary>
        /// Port kept by the one-argument constructor unless the registry supplies a valid value.
        /// </summary>
        private const int DEFAULT_TCP_PORT = 9803;        
        string _node;
        bool _useRemoting;
        /// <summary>
        /// Stays at the default unless the registry or the two-argument constructor provides
        /// another port; Connect reads it once when it builds the remote server.
        /// </summary>
        private int _tcpPort = CacheServer.DEFAULT_TCP_PORT;
        
        /// <summary>
        /// Null until Connect succeeds and again after Dispose. Most forwarding methods test it, so
        /// calls made before Connect return null, 0.0 or false rather than reaching the network.
        /// </summary>
        private MC.IMonitorServer _server = null;
        /// <summary>
        /// Set only by Initialize with a non-null id, and query methods try to bind a cache while
        /// it is null. Connect binds through _server directly, so this stays null after Connect. It
        /// is set later by a query method or by the reinitialization handler.
        /// </summary>
        private string _cacheId = null;

        private static RtContextValue _lastContext;
        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, as the
        /// language guarantees. It records the runtime context seen at that point. It also
        /// registers the monitoring data types and their array forms with the compact serializer
        /// under the listed ids, so registration is in place before any connection this class
        /// makes.
        /// </summary>
        static CacheServer()
        {
            _lastContext = RuntimeContext.CurrentContext;
            CompactFormatterServices.RegisterCompactType(typeof(TargetMethodParameter), 165, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.CacheNodeStatistics), 221, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ServerNode), 222, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.EventViewerEvent), 223, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.Node), 224, null);
            CompactFormatterServices.RegisterCompactType(typeof(Alachisoft.NCache.Common.Net.Address), 110, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ClientNode), 226, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ConfiguredCacheInfo), 227, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ClientProcessStats), 228, null);
            CompactFormatterServices.RegisterCompactType(typeof(Alachisoft.NCache.Common.Net.Address[]), 233, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.CacheNodeStatistics[]), 229, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ServerNode[]), 230, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.EventViewerEvent[]), 231, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.Node[]), 232, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ClientNode[]), 234, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ConfiguredCacheInfo[]), 235, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.ClientProcessStats[]), 236, null);
            CompactFormatterServices.RegisterCompactType(typeof(MC.APILogging.APIRuntimeLogItem), 237, null);

        }

        /// <summary>
        /// Takes the port from the registry value named for the current runtime context.
        /// DEFAULT_TCP_PORT is kept when the value is missing, when it falls outside
        /// IPEndPoint.MinPort..MaxPort (0..65535), or when neither of the two checked contexts is
        /// active. For example, a stored value of 70000 fails the range test, so the port stays
        /// 9803.
        /// </summary>
        public CacheServer(string nameOrIP)
        {
            string nCacheRegKey = @"Software\Alachisoft\NCache";
            // A registry value that cannot be parsed as an integer makes Convert.ToInt32 throw
            // FormatException, which is caught below so the default port is kept.
            try
            {
                if (RuntimeContext.CurrentContext == RtContextValue.NCACHE)
                {
                    Object regValue = RegHelper.GetRegValue(nCacheRegKey, "NCacheTcp.Port", 0);

                    if (regValue != null)
                    {
                        int portValue = Convert.ToInt32(regValue);

                        if (portValue >= IPEndPoint.MinPort && portValue <= IPEndPoint.MaxPort)
                            _tcpPort = portValue;
                    }
                }
                else if (RuntimeContext.CurrentContext == RtContextValue.JVCACHE)
                {
                    Object regValue = RegHelper.GetRegValue(nCacheRegKey, "TayzGridTcp.Port", 0);

                    if (regValue != null)
                    {
                        int portValue = Convert.ToInt32(regValue);

                        if (portValue >= IPEndPoint.MinPort && portValue <= IPEndPoint.MaxPort)
                            _tcpPort = portValue;
                    }
                }
            }
            catch (FormatException)
            { 
            }
            

            // The host is stored as given; nothing resolves or checks it until Connect.
            _node = nameOrIP;
        }

        /// <summary>
        /// Uses the given port as is, with no registry lookup or range check.
        /// </summary>
        public CacheServer(string nameOrIP, int port)
        {
            _node = nameOrIP;

            _tcpPort = port;
        }

        /// <summary>
        /// Precondition: Connect must have assigned _server. A null id is ignored and leaves
        /// _cacheId null, so the next query method tries to bind again. A non-null id is recorded
        /// and forwarded to the remote server.
        /// </summary>
        public void Initialize(string cacheId)
        {
            if (cacheId != null)
            {
                _cacheId = cacheId;
                _server.Initialize(cacheId);   
            }

        }

        /// <summary>
        /// Needs no cache binding and returns null when not connected.
        /// </summary>
        public System.Collections.Hashtable GetSnmpPorts()
        {
            if (_server != null)
            {
                return _server.GetSnmpPorts();
            }
            return null;

        }
        /// <summary>
        /// The remote service is initialized before it is stored in _server, and the cache is then
        /// bound through _server directly, which leaves _cacheId null. The reinitialization handler
        /// is attached last. It calls this.Initialize with the same cache name, which records
        /// _cacheId and rebinds the remote server each time it reports reinitialization.
        /// </summary>
        public void Connect(string cacheName)
        {
            try
            {

                RemoteMonitorServer server = new RemoteMonitorServer(_node, _tcpPort);
                server.InitializeService(null);
                _server = server;

                // initialize the cache handle
                _server.Initialize(cacheName);

                //Dummy call to make sure we do not get expired cache during serialization.
                this._server.GetAllConfiguredCaches();

                server.MonitorServerReinitialization += () =>{ Initialize(cacheName); };
            }
            catch (ManagementException)
            {
                // ManagementException passes through unchanged and every other failure below is
                // converted, so callers of Connect only ever see ManagementException.
                throw;
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is unwrapped so the caller gets the underlying error's
                // message; the wrapper itself is used only when it has no inner exception.
                if (ex.InnerException != null)
                    throw new ManagementException(ex.InnerException.Message, ex.InnerException);
                else
                    throw new ManagementException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new ManagementException(ex.Message, ex);
            }
        }

        private bool Reconnect()
        {
            return false;
        }

        public void Disconnect()
        {
        }

        /// <summary>
        /// The argument wins when given; otherwise the ClusterManager instance's name is used. If
        /// neither exists, Initialize receives null and binding is retried on the next call. Unlike
        /// most queries, any exception from the remote call is swallowed and reported as null, so a
        /// null result can mean a failure or no data.
        /// </summary>
        public List<MC.CacheNodeStatistics> GetCacheStatistics(string cacheId = null)
        {
            if (this._cacheId == null)
            {
                if (cacheId == null)
                    this.Initialize(ClusterManager.Instance?.Name);
                else
                    this.Initialize(cacheId);
            }

            if (_server != null)
            {
                try
                {
                    MC.CacheNodeStatistics[] statArray = _server.GetCacheStatistics();

                    // The array is copied into a new list; a null array gives null, not an empty
                    // list.
                    return statArray != null ? new List<MC.CacheNodeStatistics>(statArray) : null;
                }
                catch (Exception)
                {
                    //Do Nothing
                }
            }


            return null;
        }

        /// <summary>
        /// Lazy binding here always uses the ClusterManager instance's name, since there is no
        /// argument to fall back on.
        /// </summary>
        public double? GetPercentageCPUUsage()
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
            {
                return _server.GetPercentageCPUUsage();
            }

            return null;
        }

        /// <summary>
        /// Binds with the ClusterManager instance's name only, and does nothing when not connected.
        /// </summary>
        public void RegisterEventViewerEvents(string[] sources)
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
            {
                 _server.RegisterEventViewerEvents(sources);
            }
        }

        public void UnRegisterEventViewerEvents()
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
            {
                _server.UnRegisterEventViewerEvents();
            }
        }

        /// <summary>
        /// Binds like GetPercentageCPUUsage; the events array is copied into a list, and null is
        /// passed through as null.
        /// </summary>
        public List<MC.EventViewerEvent> GetLatestEvents()
        {
            if (this._cacheId == null)
            {
                Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
            {

                MC.EventViewerEvent[] events = _server.GetLatestEvents();
                return events != null ? new List<MC.EventViewerEvent>(events) : null;
            }

            return null;
        }

        /// <summary>
        /// Uses the same binding rule as GetCacheStatistics, but exceptions from the remote call
        /// propagate.
        /// </summary>
        public string GetClusterNIC(string cacheId = null)
        {
            if (this._cacheId == null)
            {
                if (cacheId == null)
                    this.Initialize(ClusterManager.Instance?.Name);
                else
                    this.Initialize(cacheId);
            }
            if (_server != null)
            {
                return _server.GetClusterNIC();
            }
            return null;
        }

        public string GetClientServerNIC()
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
            {
                return _server.GetSocketServerNIC();
            }

            return null;
        }

        /// <summary>
        /// The ip argument is forwarded unchanged, and binding follows the same
        /// argument-then-ClusterManager order as GetClusterNIC.
        /// </summary>
        public string GetNICForIP(string ip, string cacheId = null)
        {
            if (this._cacheId == null)
            {
                if (cacheId == null)
                    this.Initialize(ClusterManager.Instance?.Name);
                else
                    this.Initialize(cacheId);
            }
            if (_server != null)
            {
                return _server.GetNICForIP(ip);
            }
            return null;
        }

      
        /// <summary>
        /// The order is reversed here: the ClusterManager instance's name is used whenever an
        /// instance exists. cacheId is used only when there is no instance and cacheId is
        /// non-empty.
        /// </summary>
        public List<MC.Node> GetCacheServers(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null && !string.IsNullOrEmpty(cacheId))
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {

                MC.Node[] nodes= _server.GetCacheServers();
                return nodes != null ? new List<MC.Node>(nodes) : null;
            }

            return null;
        }

        /// <summary>
        /// Uses the argument whenever no ClusterManager instance exists, even when it is null, and
        /// a null argument leaves _cacheId unset. The server, client, configuration, process-stats
        /// and API logging queries below follow the same rule.
        /// </summary>
        public List<MC.Node> GetUpdatedCacheServers(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {

                MC.Node[] nodes = _server.GetUpdatedCacheServers();
                return nodes != null ? new List<MC.Node>(nodes) : null;
            }

            return null;
        }

        public List<MC.ServerNode> GetRunningCacheServers(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {

                MC.ServerNode[] nodes = _server.GetRunningCacheServers();
                return nodes != null ? new List<MC.ServerNode>(nodes) : null;
            }

            return null;
        }

        public List<MC.ServerNode> GetUpdatedRunningCacheServers(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {

                MC.ServerNode[] nodes = _server.GetUpdatedRunningCacheServers();
                return nodes != null ? new List<MC.ServerNode>(nodes) : null;
            }

            return null;
        }

        public List<MC.ClientNode> GetCacheClients(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
                MC.ClientNode[] nodes = _server.GetCacheClients();
                return nodes != null ? new List<MC.ClientNode>(nodes) : null;
            }

            return null;
        }

        public List<MC.ClientNode> GetUpdatedCacheClients(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
                MC.ClientNode[] nodes = _server.GetUpdatedCacheClients();
                return nodes != null ? new List<MC.ClientNode>(nodes) : null;
            }

            return null;
        }

        /// <summary>
        /// Does no lazy binding. Connect also makes this call right after binding.
        /// </summary>
        public List<MC.ConfiguredCacheInfo> GetAllConfiguredCaches()
        {
            if (_server != null)
            {
                MC.ConfiguredCacheInfo[] configuredCacheInfos = _server.GetAllConfiguredCaches();
                return configuredCacheInfos != null ? new List<MC.ConfiguredCacheInfo>(configuredCacheInfos) : null;
            }

            return null;
        }

        /// <summary>
        /// Returns the remote object directly instead of copying it into a collection.
        /// </summary>
        public MC.ConfiguredCacheInfo GetCacheConfigurationInfo(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {

                
               return _server.GetCacheConfigurationInfo();
                
                
            }

            return null;
        }

        public List<MC.ClientProcessStats> GetClientProcessStats(string cacheId)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
                MC.ClientProcessStats[] nodes = _server.GetClientProcessStats();
                return nodes != null ? new List<MC.ClientProcessStats>(nodes) : null;
            }

            return null;
        }

        /// <summary>
        /// The cache id is sent in lowercase. Arguments go out as cache id, monitor id, version,
        /// which differs from this method's parameter order. A null monitorId falls back to the
        /// ClusterManager instance's MonitorID without lowercasing.
        /// </summary>
        public void StartAPILogging(string cacheId, string version, string monitorId = null)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
                
                _server.StartAPILogging(cacheId.ToLower(),monitorId ?? ClusterManager.Instance.MonitorID, version);
            }
        }

        /// <summary>
        /// Both ids are lowercased before sending, including the fallback MonitorID.
        /// </summary>
        public void StopAPILogging(string cacheId, string monitorId = null)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
                _server.StopAPILogging(cacheId.ToLower(), monitorId == null ? ClusterManager.Instance.MonitorID.ToLower() : monitorId.ToLower());
            }
        }

        /// <summary>
        /// The cache id is sent unchanged. A fallback MonitorID is lowercased, while an explicit
        /// monitorId is sent as given.
        /// </summary>
        public List<MC.APILogging.APIRuntimeLogItem> GetAPILogData(string cacheId, string monitorId = null)
        {
            if (this._cacheId == null)
            {
                if (ClusterManager.Instance == null)
                {
                    this.Initialize(cacheId);
                }
                else
                {
                    this.Initialize(ClusterManager.Instance.Name);
                }
            }
            if (_server != null)
            {
               return _server.GetAPILogData(cacheId, monitorId ?? ClusterManager.Instance.MonitorID.ToLower());
            }

            return null;
        }

        public Dictionary<string, MC.TopicStats> GetTopicStats()
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
                return this._server.GetTopicStats();
            return null;
        }

        /// <summary>
        /// Reads the counter for the cache bound in _cacheId, not for any argument. It returns 0.0
        /// when not connected, which looks the same as a counter whose value is zero.
        /// </summary>
        public double GetCounterValue(string counterName, string category, bool replica = false)
        {
            if (this._cacheId == null)
            {
                this.Initialize(ClusterManager.Instance.Name);
            }
            if (_server != null)
                return this._server.GetCounterValue(counterName, category, _cacheId, replica);
            return 0.0;
        }

        /// <summary>
        /// These perfmon queries skip cache binding and cast _server to MC.IWebStatistics, so the
        /// remote server object must implement that interface or the cast throws
        /// InvalidCastException.
        /// </summary>
        public Dictionary<string, string> GetPerfmonCategoryNames()
        {
            if (_server != null)
            {
                
                return ((MC.IWebStatistics)_server).GetPerfmonCategoryNames();
            }

            return null;
        }
        public string[] GetPerfmonInstanceNames(string categoryName)
        {
            if (_server != null)
            {
                
                return ((MC.IWebStatistics)_server).GetPerfmonInstanceNames(categoryName);
            }

            return null;
        }
        public string[] GetPerfmonCounterNames(string categoryName, string instanceName)
        {
            if (_server != null)
            {
                
                return ((MC.IWebStatistics)_server).GetPerfmonCounterNames(categoryName,instanceName);
            }

            return null;
        }
        public double GetPerfmonValue(string counterName, string category, string processInstance, bool replica = false)
        {
            if (_server != null)
            {
                
                // processInstance is passed in two argument positions.
                return ((MC.IWebStatistics)_server).GetPerfmonValue(counterName, category, processInstance, processInstance, replica);
            }
            return 0.0;
        }
        /// <summary>
        /// Returns false both when not connected and when the remote call itself reports false.
        /// </summary>
        public bool GetCountersInfo()
        {
            if (_server != null)
            {
                return _server.GetCountersInfo();
            }
            return false;
        }

        #region IDisposable Members

        /// <summary>
        /// When _useRemoting is false, this disposes the remote server and clears _server, so a
        /// second call finds null and does nothing. Any exception during disposal is swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_useRemoting)
                Disconnect();
            else
            {
                try
                {
                    if (_server != null)
                    {
                        ((RemoteMonitorServer)_server).Dispose();
                    }

                    _server = null;
                }
                catch (Exception)
                {
                    //do nothing
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs Dispose from the finalizer as well, so a connection never disposed explicitly is
        /// released when the object is collected.
        /// </summary>
        ~CacheServer()
        {
            Dispose();
        }


    }
}
