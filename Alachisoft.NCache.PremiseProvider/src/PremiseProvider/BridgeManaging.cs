namespace Alachisoft.NCache.PremiseProvider
{
    using Alachisoft.NCache.Bridging.Configuration;
    using Alachisoft.NCache.Common;
    using Alachisoft.NCache.Common.Enum;
    using Alachisoft.NCache.Management;
    using Alachisoft.NCache.Runtime.Exceptions;
    using Alachisoft.NCache.Management.ServiceControl;
    using Alachisoft.NCache.ServiceControl;
    using Alachisoft.NCache.PremiseProvider.ErrorHandling;
    using Alachisoft.NCache.PremiseProvider.Utility;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;

    public class BridgeNodeManager
    {
        private readonly Dictionary<string, BridgeNode> _bridgeNodes;
        private readonly Dictionary<string, string> _nameIP;
        private readonly object _mutex = new object();

        static BridgeNodeManager() { Instance = new BridgeNodeManager(); }

        private BridgeNodeManager()
        {
            _bridgeNodes = new Dictionary<string, BridgeNode>();
            _nameIP = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public static BridgeNodeManager Instance { get; }

        /// <summary>
        /// Creates a local node getting credentials from Management Studio
        /// </summary>
        /// <param name="server">Address of the remote machine</param>
        /// <returns>Node against the <paramref name="server"/> if already created or new instance otherwise</returns>
        public BridgeNode CreateOrGet(string server)
        {
            // Null means no server, so there is nothing to create or return.
            if (server == null) return null;

            // Turns a known host name into its IP. An IP address or an unknown name is used as
            // given.
            BridgeNode node;
            bool found;
            lock (_mutex)
            {
                if (_nameIP.TryGetValue(server, out var value))
                    server = value;
                found = _bridgeNodes.TryGetValue(server, out node);
            }

            // The lookup and the store take the lock separately, so two callers can both miss and
            // both connect. The lock below settles that race: the first node stored wins.
            if (!found)
            {
                node = new BridgeNode();
                var task = System.Threading.Tasks.Task.Run(() => node.Initialize(server));
                try
                {
                    // Initialization runs on a worker so the caller waits at most 60 seconds. On
                    // timeout the worker keeps running and the half-built node is simply dropped.
                    if (!task.Wait(TimeSpan.FromSeconds(60)))
                        throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NODE_NOT_AVAILABLE, server));
                }
                catch (AggregateException aggregateException)
                {
                    // Task.Wait wraps the worker's failure in an AggregateException; the base
                    // exception is passed on as the inner exception so the real cause is kept.
                    throw new Exception(GetBridgeNodeUnavailableMessage(server, aggregateException), aggregateException.GetBaseException());
                }

                // Node has been created, store the IP/Name against the instance.
                lock (_mutex)
                {
                    var tempNode = node;
                    // If not already exist then add
                    if (!_nameIP.ContainsKey(node.Name))
                    {
                        // Maps the resolved host name to its IP so a later call by name lands on
                        // the same cached node.
                        _nameIP.Add(node.Name, node.IP);
                    }

                    // When the caller passed a host name, that exact text is mapped as well. It
                    // may differ from the name the server reports, for example a short name versus
                    // a fully qualified one. The map ignores case, so "Server1" and "SERVER1"
                    // share one entry.
                    if (!IsIPAddress(server))
                    {
                        if (!_nameIP.ContainsKey(server))
                            _nameIP.Add(server, node.IP);
                    }

                    // If not already exist then add
                    if (!_bridgeNodes.ContainsKey(node.IP))
                    {
                        // Nodes are always keyed by IP, whichever form the caller used.
                        _bridgeNodes.Add(node.IP, node);
                    }
                    else
                    {
                        // Another caller already stored a node for this IP, so that one is
                        // returned and the duplicate's connection is disposed. Dispose errors are
                        // swallowed because the duplicate is being discarded anyway.
                        node = _bridgeNodes[tempNode.IP];
                        try
                        {
                            (tempNode.CommunicationServer as IDisposable)?.Dispose();
                        }
                        catch { }
                    }
                }
            }

            return node;
        }

        

        private static string GetBridgeNodeUnavailableMessage(string server, Exception exception)
        {
            var message = ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NODE_NOT_AVAILABLE, server);
            var baseMessage = exception.GetBaseException().Message;
            // The reason is appended only when it adds text not already in the standard message.
            if (!string.IsNullOrWhiteSpace(baseMessage) && !message.Contains(baseMessage))
                return $"{message} Reason: {baseMessage}";

            return message;
        }

        public bool IsIPAddress(string ip)
        {
            return IPAddress.TryParse(ip, out IPAddress output);
        }

        /// <summary>
        /// Creates a secure connection to the node
        /// </summary>
        /// <param name="server">Address of the remote machine</param>
        /// <param name="username">Username of the machine</param>
        /// <param name="password">Password of the machine</param>
        /// <returns>true if successful, false if AuthenticationException exception occurs, null otherwise</returns>
        public bool? CreateSecureConnection(string server, string username, string password)
        {
            // An empty user name cannot authenticate, so null is returned to mean no attempt was
            // made; this is distinct from false.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(username)) return null;

            // A cached node whose user name and password both match is reused without
            // reconnecting; a mismatch in either one builds a fresh node.
            if (!ShouldCreateNewSecureConnection(server, username, password))
            {
                // already connected using same credentials
                return true;
            }

            var node = new BridgeNode();

            var task = System.Threading.Tasks.Task.Run(() => node.Initialize(server, username, password));
            try
            {
                // Uses a shorter limit than CreateOrGet, 10 seconds against 60, because this path
                // runs while the user waits on the login prompt.
                if (!task.Wait(TimeSpan.FromSeconds(10)))
                    throw new Exception(ErrorMessages.GetErrorMessage(ErrorCodes.Communication.BRIDGE_NODE_NOT_AVAILABLE, server));
            }
            catch (AggregateException aggregateException)
            {
                throw new Exception(GetBridgeNodeUnavailableMessage(server, aggregateException), aggregateException.GetBaseException());
            }

            // Blocks on the authorization call after the node has connected; a failure here
            // surfaces as an AggregateException from Result rather than the unwrapped exception.
            var result = node.IsNodeAuthorizedAsync(default(CancellationToken)).Result;

            lock (_mutex)
            {
                // Stored under the address exactly as given, not under node.IP, so a later
                // CreateOrGet by host name resolves through _nameIP to the IP key and may not find
                // this node. Only an authorized node is stored; the indexer replaces any earlier
                // node for the same server.
                if (result) _bridgeNodes[server] = node;
                else _bridgeNodes.Remove(server);
            }

            return result;
        }

        /// <summary>
        /// Deletes a node against the server if any.
        /// </summary>
        /// <param name="server">Address of the remote machine</param>
        public void Delete(string server)
        {
            if (server == null) return;

            lock (_mutex)
            {
                if (_nameIP.TryGetValue(server, out var value))
                    server = value;

                // Keys are IPs, so an unknown name or IP leaves everything untouched. The extra name
                // alias added in CreateOrGet for a caller-given host name is not removed here.
                if (!_bridgeNodes.TryGetValue(server, out var node)) return;

                if (node.Name != null)
                {
                    if (_nameIP.ContainsKey(node.Name)) _nameIP.Remove(node.Name);
                }

                _bridgeNodes.Remove(server);
            }
        }

        private bool ShouldCreateNewSecureConnection(string server, string username, string password)
        {
            lock (_mutex)
            {
                if (_bridgeNodes.TryGetValue(server, out var node))
                {
                    var (user, pass) = node.CompareCredentials(username, password);
                    // Either part not matching forces a new connection.
                    return !user || !pass;
                }
            }

            return true;
        }
    }

    public class BridgeNode
    {
        /// <summary>
        /// Defaults to the credentials held by Management Studio; Initialize with a non-empty user
        /// name overrides them.
        /// </summary>
        private string _userId = Management.Security.UserName;
        private string _password = Management.Security.Passwd;

        /// <summary>
        /// Proxy to communication with remote nBridgeService.    
        /// </summary>
        internal IBridgeServer CommunicationServer { get; private set; }

        internal bool Connected => CommunicationServer != null;
        /// <summary>
        /// Gets the IP address of the remote server.    
        /// </summary>
        internal string _serverAddress { get; private set; }

        /// <summary>
        /// Gets the Hostname of the remote server.    
        /// </summary>
        internal string _serverName { get; private set; }

        internal byte[] EncryptedUserId => EncryptionUtil.OldEncrypt(_userId);
        internal byte[] EncryptedPasssword => EncryptionUtil.OldEncrypt(_password);

        /// <summary>
        /// Gets the IP address of the remote server. 
        /// </summary>
        public string IP => _serverAddress;

        /// <summary>
        /// Gets the Hostname of the remote server.
        /// </summary>
        public string Name => _serverName;

        /// <summary>
        /// Compares given credentials to local credentials
        /// </summary>
        /// <param name="userId">Username to be compared</param>
        /// <param name="password">Password to be compared</param>
        /// <returns>appropriate values to let the caller know which of the two mismatch</returns>
        public (bool, bool) CompareCredentials(string userId, string password)
        {
            return (userId == _userId, password == _password);
        }

        /// <summary>
        /// Initializes a new instance of nBridgeNode class.
        /// </summary>
        public void Initialize(string nodeAddress)
        {
            NBridgeService bridgeService = new NCBridgeRPCService(nodeAddress, BridgeConfigurationManager.NCacheTcpPort);
            try
            {
                // Connects before the address and name fields are set, so if the connection fails
                // both stay null.
                CommunicationServer = bridgeService.GetBridgeServer(Helper.DefualtTimeout);
                // If given address is not IP then it can be hostname
                if (IPAddress.TryParse(nodeAddress, out var ipAddress))
                {
                    // An IP address was given, so the host name is taken from the service.
                    _serverAddress = nodeAddress;
                    _serverName = bridgeService.MachineName;
                }
                else
                {
                    // A host name was given, so the resolved IP is read from the service.
                    _serverAddress = ((ServiceBase)bridgeService).ServerName;
                    _serverName = nodeAddress;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Initializes a new instance of nBridgeManagerNode class.
        /// </summary>
        public void Initialize(string nodeAddress, string username, string password)
        {
            Initialize(nodeAddress);
            // The password is replaced only together with a non-empty user name, so an empty user
            // name keeps both defaults.
            if (!string.IsNullOrEmpty(username))
            {
                _userId = username;
                _password = password;
            }
        }

        /// <summary>
        /// Gets the maxBridgePort for server
        /// </summary>
        public System.Threading.Tasks.Task<int> GetNextAvailableBridgePortAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetMaxBridgePort(), cancellationToken);
        }

        /// <summary>
        /// Gets the bridge status for specified bridge on remote server
        /// </summary>
        public System.Threading.Tasks.Task<BridgeStatus> GetBridgeStatusAsync(string bridgeId, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetBridgeStatus(bridgeId), cancellationToken);
        }

        /// <summary>
        /// Gets the bridge configurations for specified bridge on remote server
        /// </summary>
        public System.Threading.Tasks.Task<BridgeConfiguration> GetBridgeConfigurationsAsync(string bridgeId, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetBridgeConfiguration(bridgeId), cancellationToken);
        }

        /// <summary>
        /// Gets either a bridge port is available or not
        /// </summary>
        public System.Threading.Tasks.Task<bool> IsBridgePortAvailableAsync(int BridgePort, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.IsBridgePortAvailable(BridgePort), cancellationToken);
        }

        public System.Threading.Tasks.Task<bool> IsBridgeAlreadyExistAsync(string bridgeName, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.IsBridgeRegistered(bridgeName), cancellationToken);
        }

        /// <summary>
        /// checks whether a node is authorized or not using the credentials
        /// </summary>
        public System.Threading.Tasks.Task<bool> IsNodeAuthorizedAsync(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.Authorize(EncryptedUserId, EncryptedPasssword), cancellationToken);
        }

        public System.Threading.Tasks.Task<BridgeConfiguration[]> GetAllBridgesConfigurationAsync(CancellationToken cancellationToken = default)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetAllBridgesConfiguration(), cancellationToken);
        }

        public System.Threading.Tasks.Task<BridgeConfiguration> GetBridgeConfig(string bridgeId, CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.GetBridgeConfiguration(bridgeId), cancellationToken);
        }

        /// <summary>
        /// Starts the NCache NBridge service of the specified machine using ServiceControlClient
        /// </summary>
        public System.Threading.Tasks.Task StartService(CancellationToken cancellationToken, TimeSpan? serviceStartTimeout = null)
        {
            NBridgeService bridgeService = new NCBridgeRPCService(_serverAddress, BridgeConfigurationManager.NCacheTcpPort);
            var timeout = serviceStartTimeout ?? Helper.DefualtTimeout;
            // The service is told how long to wait for start-up; when no limit is given, the
            // default timeout applies.
            var task = TaskHelper.RunTaskAsync(() => bridgeService.Start(timeout), cancellationToken);
            // Reconnects CommunicationServer once the start finishes, since the old proxy refers
            // to the stopped service. The continuation is not returned, so callers cannot await
            // it.
            task.ContinueWith(_ => ((IDisposable)bridgeService).Dispose());
            task.ContinueWith(ServiceActionCompleted);
            return task;
        }

        /// <summary>
        /// Starts the NCache NBridge service on the remote Linux machine using SSH.
        /// </summary>
        public System.Threading.Tasks.Task StartLinuxNBridgeService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                string command = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncachebridged", "start");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverAddress, sshPort, sudoerUsername, password, command);
            }, cancellationToken).ContinueWith(parentTask =>
            {              
                parentTask.GetAwaiter().GetResult();
                // Reconnection is tried up to 3 times right after the start; errors are swallowed,
                // so the returned task finishes even if every try fails.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ServiceActionCompleted(null);
                    }
                    catch { continue; }
                    break;
                }

            });
        }

        /// <summary>
        /// Stops the NCache NBridge service of the specified machine using ServiceControlClient
        /// </summary>
        public System.Threading.Tasks.Task StopService(CancellationToken cancellationToken, TimeSpan? serviceStopTimeout = null)
        {
            using NBridgeService bridgeService = new NCBridgeRPCService(_serverAddress, BridgeConfigurationManager.NCacheTcpPort);
            // Stopping has its own default timeout, separate from the one used for starting.
            var timeout = serviceStopTimeout ?? Helper.ServiceStopDefualtTimeout;
            var stopTask = TaskHelper.RunTaskAsync(() => bridgeService.Stop(timeout), cancellationToken);
            // Blocks until the stop finishes or the token is cancelled, so the task returned is
            // already complete.
            stopTask.Wait(cancellationToken);
            return stopTask;
        }

        /// <summary>
        /// Stops the NCache NBridge service on the remote Linux machine using SSH.
        /// </summary>
        public System.Threading.Tasks.Task StopLinuxNBridgeService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                string command = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncachebridged", "stop");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverAddress, sshPort, sudoerUsername, password, command);
            }, cancellationToken);
        }

        /// <summary>
        /// Restarts the NCache NBridge service of the specified machine using ServiceControlClient
        /// </summary>
        public System.Threading.Tasks.Task RestartService(CancellationToken cancellationToken)
        {
            var stopTask = StopService(cancellationToken);
            // Stop must finish before start begins; both waits make this call synchronous despite
            // its Task return type.
            stopTask.Wait();
            var startTask = StartService(cancellationToken);
            startTask.Wait();
            return System.Threading.Tasks.Task.WhenAll(stopTask, startTask);
        }

        /// <summary>
        /// Restarts the NCache NBridge service on the remote Linux machine using SSH.
        /// </summary>
        public System.Threading.Tasks.Task RestartLinuxNBridgeService(ushort sshPort, string sudoerUsername, string password, CancellationToken cancellationToken)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                string command = LinuxRemoteServiceControl.GetCommand("systemctl {0} ncachebridged", "restart");
                LinuxRemoteServiceControl.PerformLinuxManagementCommand(_serverAddress, sshPort, sudoerUsername, password, command);
            }, cancellationToken).ContinueWith(parentTask =>
            {
                parentTask.GetAwaiter().GetResult();
                // Same reconnect retry as the start path, up to 3 attempts with errors ignored.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        ServiceActionCompleted(null);
                    }
                    catch { continue; }
                    break;
                }

            });
        }

        public OSInfo GetHostInfo()
        {
            var osType = OSInfo.Unknown;
            var hostInfo = HostInfo.GetHostInfo(_serverAddress);
            if (hostInfo != null)
            {
                osType = hostInfo.HostOS;
            }

            // When the OS cannot be determined, it is treated as Windows, so the Windows service
            // control path is used.
            if (osType == OSInfo.Unknown)
            {
                // Set target platform to Windows by default.
                osType = OSInfo.Windows;
            }

            return osType;
        }



        private void ServiceActionCompleted(System.Threading.Tasks.Task parentTask)
        {
            try
            {
                using NBridgeService bridgeService = new NCBridgeRPCService(_serverAddress, BridgeConfigurationManager.NCacheTcpPort);
                // Replaces the proxy with a fresh connection to the same address; any failure
                // propagates to the caller.
                CommunicationServer = bridgeService.GetBridgeServer(Helper.DefualtTimeout);
            }
            catch
            {
                throw;
            }
        }

        public System.Threading.Tasks.Task<bool> IsDevOrClientInstallation(CancellationToken cancellationToken)
        {
            return TaskHelper.RunTaskAsync(() => CommunicationServer.IsDevOrClientInstallation(), cancellationToken);
        }
    }
}
