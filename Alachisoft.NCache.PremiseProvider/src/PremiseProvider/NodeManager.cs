/*
 * Keeps one process-wide registry of CacheNode connections, keyed by server IP, plus a
 * case-insensitive map from host names to those IPs, with both guarded by one lock. CreateOrGet
 * resolves a name, reuses a registered node or starts a new one on a worker task under a time
 * limit, then registers it. DisconnectNode, Delete and the channel-disconnect callback take
 * entries out again. Credentialed nodes from CreateSecureConnection are stored under the server
 * string as given. Finished background operations are queued and handed out as notifications at
 * most once per five-second window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.ModuleManagement;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.Licensing;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Only one instance exists, built by the static constructor, because the only constructor is
    /// private.
    /// </summary>
    public class NodeManager : IChannelDisconnected
    {
        /// <summary>
        /// Keyed by the node's IP when added by CreateOrGet, but by the raw server string when
        /// added by CreateSecureConnection. The comparer is the default one, so keys are
        /// case-sensitive.
        /// </summary>
        private readonly IDictionary<string, CacheNode> _cacheNodes;
        /// <summary>
        /// Maps a node's reported name and any non-IP string used to reach it onto the IP key of
        /// _cacheNodes. Lookups ignore case.
        /// </summary>
        private readonly IDictionary<string, string>    _nameIP;
        readonly private object _mutex = new object();
        private DateTime _lastNotificationsUpdate = DateTime.Now;
        private readonly int _notificationUpdateInterval = 5; //seconds
        /// <summary>
        /// Rebuilt on each UpdateNotifications call from the operations that finished since the
        /// last call.
        /// </summary>
        protected List<NotificationInfo> _notificationsList = new List<NotificationInfo>();
        protected List<AsyncOperation> _persistanceNotificationList = new List<AsyncOperation>();
        public Dictionary<string, CancellationTokenSource> downloadTask;

        public CacheNode CacheNode
        {
            // With several nodes registered, dictionary order decides which one is returned.
            // Returns null when none is registered.
            get { lock (_mutex) return _cacheNodes.Values.FirstOrDefault();}
        }
        private NodeManager()
        {
            _cacheNodes = new Dictionary<string, CacheNode>();
            _nameIP = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            downloadTask = new Dictionary<string, CancellationTokenSource>();
        }

        static NodeManager()
        {
            Instance = new NodeManager();
        }

        public static NodeManager Instance { get; }

        /// <summary>
        /// Does nothing for an unregistered key. The node is re-initialized with its own stored IP
        /// and the new credentials, then put back under the same key.
        /// </summary>
        public void ChangeNodeLevelSecurity(string serverIp, string userName, string password)
        {
            CacheNode node = null;
            bool found;
            lock (_mutex)
            {
                found = _cacheNodes.TryGetValue(serverIp, out node);
            }

            if (found)
            {

                // Runs outside the lock, so a slow connection does not block other registry calls.
                node.Initialize(node._serverIP, userName, password);

                lock (_mutex)
                {
                    _cacheNodes.Remove(serverIp);
                    _cacheNodes.Add(serverIp, node);
                }
            }
        }

        /// <summary>
        /// Removes the entry without disposing the node; the key must match exactly, since no name
        /// lookup is done.
        /// </summary>
        public void ChannelDisconnected(string serverIp, string reason)
        {
            lock (_mutex)
            {
                _cacheNodes.Remove(serverIp);
            }
        }

        /// <summary>
        /// Returns null for a null or empty server. For example, a first call with a host name
        /// misses both maps, connects, and records name→IP and alias→IP entries plus the node under
        /// its IP. A later call with the same name in any case then resolves to that IP and returns
        /// the same node.
        /// </summary>
        public CacheNode CreateOrGet(string server, TimeSpan? timeout = null, double tasktimout = 60)
        {
            if (string.IsNullOrEmpty(server))
            {
                return null;
            }

            CacheNode node = null;
            bool found;

            lock (_mutex)
            {
                if (_nameIP.TryGetValue(server, out var nameIp))
                {
                    server = nameIp;
                }
                found = _cacheNodes.TryGetValue(server, out node);
            }

            if (!found)
            {
                node = new CacheNode(this);
                // Initialize may block, so it runs on a task that is waited at most tasktimout
                // seconds (60 by default). On timeout an error is thrown, though the task keeps
                // running; an exception from Initialize surfaces unwrapped.
                if (!WaitUnwrapped(System.Threading.Tasks.Task.Run(() => { node.Initialize(server, timeout); }), TimeSpan.FromSeconds(tasktimout)))
                {
                    throw new Exception(PremiseProvider.ErrorHandling.ErrorMessages.GetErrorMessage((int)PremiseErrorCodes.ErrorInCommunicationServer, new[] { server }));
                }

                // Two callers can miss the lookup at once and both connect. Re-checking under the
                // lock keeps the node registered first, and disposes the later one's communication
                // server, ignoring any disposal error.
                lock (_mutex)
                {
                    var newNode = node;
                    
                    if (!_nameIP.ContainsKey(node.Name))
                    {
                        _nameIP.Add(node.Name, node.IP);
                    }
                    // Checking if the server variable is an IP address and adding it to the _nameIP dictionary if it is not already present.
                    if (!IsIPAddress(server) && !_nameIP.ContainsKey(server))
                    {
                        _nameIP.Add(server, node.IP);
                    }
                    
                    if (!_cacheNodes.ContainsKey(node.IP))
                    {
                        _cacheNodes.Add(node.IP, node);
                    }
                    else
                    {
                        node = _cacheNodes[node.IP];
                        try
                        {
                            newNode.CommunicationServer.Dispose();
                        }catch (Exception e){}
                    }
                }
            }

            return node;
        }        

        /// <summary>
        /// Returns false on timeout. A faulted task's AggregateException is replaced by its inner
        /// exception, rethrown with its original stack trace.
        /// </summary>
        private static bool WaitUnwrapped(System.Threading.Tasks.Task task, TimeSpan timeout)
        {
            try
            {
                return task.Wait(timeout);
            }
            catch (AggregateException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public bool IsIPAddress(string ip)
        {
            return IPAddress.TryParse(ip, out _);
        }

        /// <summary>
        /// Only probes reachability: the node is built and initialized but never registered.
        /// Success means no exception.
        /// </summary>
        public void GetClientNodeStatus(string server, TimeSpan? timeout = null, double tasktimout = 60)
        {
            var node = new CacheNode(this);
            if (!WaitUnwrapped(Task.Run(() => { node.Initialize(server, timeout); }), TimeSpan.FromSeconds(tasktimout)))
            {
                throw new System.Exception(ErrorMessages.GetErrorMessage((int)PremiseErrorCodes.ErrorInCommunicationServer, new[] { server }));
            }
        }

        /// <summary>
        /// Returns false for a null model and null when the server or user name is missing. It
        /// returns true without reconnecting when the existing node's credentials pass the check in
        /// ShouldCreateNewSecureConnection; otherwise it returns the authorization result of a
        /// fresh node.
        /// </summary>
        public bool? CreateSecureConnection(string server, SecurityModel securityModel)
        {
            if (securityModel == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(server) ||  string.IsNullOrEmpty(securityModel.UserName))
            {
                return null;
            }

            if (!ShouldCreateNewSecureConnection(server, securityModel.UserName, securityModel.Password))
            {
                return true;
            }

            var node = new CacheNode(this);
            if (!WaitUnwrapped(Task.Run(() => { node.Initialize(server, securityModel.UserName, securityModel.Password); }), TimeSpan.FromSeconds(10)))
            {
                throw new System.Exception(PremiseProvider.ErrorHandling.ErrorMessages.GetErrorMessage((int)PremiseErrorCodes.ErrorInCommunicationServer, new[] { server }));
            }
            // Blocks on the async check, so a failure arrives wrapped in an AggregateException.
            var authorized = node.IsNodeAuthorizedAsync(securityModel, CancellationToken.None).Result;
            lock (_mutex)
            {
                // Stored under the server string as given, not the resolved IP, replacing any node
                // already under that key without disposing it. Only an authorized node is stored.
                if (authorized) _cacheNodes[server] = node;
                else _cacheNodes.Remove(server);
            }

            return authorized;
        }

        /// <summary>
        /// Waits a fixed four seconds between dropping and re-creating the node. The re-create uses
        /// CreateOrGet's default 60-second limit.
        /// </summary>
        public CacheNode ReconnectNode(string server, TimeSpan? timeout = null)
        {
            DisconnectNode(server);

            Thread.Sleep(TimeSpan.FromSeconds(4));
            return CreateOrGet(server, timeout);
        }

        /// <summary>
        /// Expects the exact _cacheNodes key. Only the map entry under node.Name is removed, so an
        /// alias recorded from a different host-name string stays in _nameIP.
        /// </summary>
        public void Delete(string server)
        {
            lock (_mutex)
            {
                // A server that is not registered, as when its channel has already dropped, leaves
                // both dictionaries untouched.
                _cacheNodes.TryGetValue(server, out var node);
                if (node != null)
                {
                    if (node.Name != null)
                    {
                        if (_nameIP.ContainsKey(node.Name))
                        {
                            _nameIP.Remove(node.Name);
                        }
                    }
                }
                _cacheNodes.Remove(server);
            }
        }

        public void DisconnectNode(string server)
        {
            // Disposes the connection before removing the node, so the entry never refers to a
            // live connection after removal. A host name is swapped for its IP as in CreateOrGet; a
            // server with no node, never connected or its channel dropped, has nothing to dispose.
            CacheNode node;
            lock (_mutex)
            {
                if (_nameIP.TryGetValue(server, out var nameIp))
                {
                    server = nameIp;
                }
                _cacheNodes.TryGetValue(server, out node);
            }
            ((IDisposable)node?.CommunicationServer)?.Dispose();
            // Passes the resolved key, so Delete finds the node even when a host name was given.
            Delete(server);
        }

        /// <summary>
        /// Reuse happens only when a node exists under this exact string and CompareCredentials
        /// reports both flags true.
        /// </summary>
        private bool ShouldCreateNewSecureConnection(string server, string username, string password)
        {
            lock (_mutex)
            {
                if (_cacheNodes.TryGetValue(server, out CacheNode node))
                {
                    var (areSame,wasPassEmpty) = node.CompareCredentials(username, password);
                    return !(areSame && wasPassEmpty);
                }
            }
            return true;
        }

        #region Notifications

        /// <summary>
        /// Returns an empty list, not the previous batch, for calls within five seconds of the last
        /// refresh, including the first five seconds after construction. For example, calls at 3 s
        /// and 6 s get an empty list and then a copy of the refreshed list.
        /// </summary>
        public List<NotificationInfo> GetNotifications()
        {
            if ((DateTime.Now - _lastNotificationsUpdate).TotalSeconds > _notificationUpdateInterval)
            {
                UpdateNotifications();

                _lastNotificationsUpdate = DateTime.Now;

                return _notificationsList.ToList();
            }

            return new List<NotificationInfo>();
        }

        /// <summary>
        /// IsCompleted is already true for faulted tasks, so every finished operation is turned
        /// into a message from its ToString and dropped from the pending list. Each one is
        /// therefore reported once.
        /// </summary>
        protected void UpdateNotifications()
        {
            List<AsyncOperation> operationToRemove = new List<AsyncOperation>();
            lock (_persistanceNotificationList)
            {
                _notificationsList.Clear();
                foreach (AsyncOperation operation in _persistanceNotificationList)
                {
                    if (operation.Task.IsCompleted || operation.Task.IsFaulted)
                    {
                        _notificationsList.Add(new NotificationInfo() { Message = operation.ToString() });
                        operationToRemove.Add(operation);
                    }
                }
                _persistanceNotificationList = _persistanceNotificationList.Except(operationToRemove).ToList();
            }
        }

        public void AddNotification(AsyncOperation asyncOperation)
        {
            lock (_persistanceNotificationList)
            {
                _persistanceNotificationList.Add(asyncOperation);
            }
        }

        /// <summary>
        /// Returns true or throws. On failure, the exception is also queued as an already-faulted
        /// validation operation for currentNode, so it later appears in GetNotifications.
        /// </summary>
        public bool IsMapUpdatePossible(string cacheName, string topology, ArrayList nodes, string currentNode, string path, CancellationToken cancellationToken)
        {
            try
            {
                var obj = new ModuleDistributionGenerator(cacheName, topology, nodes);
                if (!obj.IsMapUpdatePossible(currentNode, path))
                {
                    throw new Exception("Failed to validate the existing index directory for " + cacheName + ".");

                }
            }
            catch (Exception ex)
            {
                AsyncOperation asyncOperation = new AsyncOperation()
                {
                    Task = Task.FromException(ex),
                    IsError = true,
                    Type = OperationType.VALIDATEINDEXPATH,
                    Name = LocalizedText.Validate_Index_Path.ToString(),
                    Parameters = new string[] { currentNode }
                };
                NodeManager.Instance.AddNotification(asyncOperation);
                throw ex;
            }
            return true;
        }

        /// <summary>
        /// Blocks on the node's license query. It returns null both for a Community license and
        /// when the query throws; in the second case the error is logged with the node's IP.
        /// </summary>
        public ServerLicenseInfo FetchLicenseInfo(CancellationToken cancellationToken, ILogger _logger)
        {
            ServerLicenseInfo serverLicenseInfo = null;
            var cacheNode = Helper.GetBindedIPAddressNode();

            try
            {
                var licenseInfo = cacheNode.GetServerLicenseInfoAsync(cancellationToken, true).Result;

                if (licenseInfo.LicenseType != LicenseManager.LicenseType.Community)
                    serverLicenseInfo = licenseInfo;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception Occured While Fetching License Info From Server. ServerIP: {cacheNode.IP}");
            }
            return serverLicenseInfo;
        }

        #endregion

    }
}
