/*
 * Every IMonitorServer method is forwarded as a management command to the remote object named
 * MonitorServer, with the command named after the method, and the reply's return value is cast
 * back to the method's type. Execute carries the shared steps: it builds the command, sends it
 * over the request manager set up by InitializeService, retries once after a broken connection,
 * and turns a remote exception into a local one. Calls made while no request manager is set throw
 * ManagementException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.RPCFramework;
using Alachisoft.NCache.Runtime.Exceptions;
using MC = Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Model.Management.RPC
{
    /// <summary>
    /// The monitor's end of a connection to a cache server's monitoring service, which serves its
    /// <see cref="IMonitorServer"/> as "MonitorServer". When the connection breaks, the next call
    /// connects again, raises <see cref="MonitorServerReinitialization"/> (the owner binds its
    /// cache again) and is sent once more.
    /// </summary>
    public class RemoteMonitorServer : RemoteServerBase, IMonitorServer
    {
        public const string ObjectName = "MonitorServer";

        /// <summary>
        /// Kept so that a reconnect after a broken connection binds to the same local address as
        /// the first connect.
        /// </summary>
        private IPAddress _bindIP;

        public event Action MonitorServerReinitialization;

        public RemoteMonitorServer(string server, int port) : base(server, port)
        {
        }

        protected override IChannelFormatter GetChannelFormatter()
        {
            return new ManagementChannelFormatter();
        }

        /// <summary>Connects, from <paramref name="bindIP"/> when one is given.</summary>
        public void InitializeService(IPAddress bindIP)
        {
            _bindIP = bindIP;
            Initialize(bindIP, null, null);
        }

        private object Execute(string methodName, params object[] arguments)
        {
            ManagementCommand command = new ManagementCommand { objectName = ObjectName, methodName = methodName, source = ManagementCommand.SourceType.MANAGER };
            // Arguments are added in the order given, so the remote side receives them by position
            // exactly as passed here.
            foreach (object argument in arguments)
                command.Parameters.AddParameter(argument);

            // Checked only before the first send, not after the reconnect below.
            if (_requestManager == null)
                throw new ManagementException("Not connected to the monitoring service of " + _server + ":" + _port + ".");

            ManagementResponse response;
            try
            {
                // Only I/O, socket and disposed-object failures lead to a reconnect; any other
                // exception from the send propagates unchanged.
                response = (ManagementResponse)_requestManager.SendRequest(command, null);
            }
            catch (System.Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // Reconnects with the saved bind address, then raises the event so handlers can
                // restore remote state on the new connection before the command is resent. The
                // resend is tried once, and if it also fails, its exception reaches the caller.
                Initialize(_bindIP, null, null);
                MonitorServerReinitialization?.Invoke();
                response = (ManagementResponse)_requestManager.SendRequest(command, null);
            }

            if (response.exception != null)
            {
                // The remote exception's type is matched by full name: only APILoggingException
                // keeps its type, and every other remote failure becomes a ManagementException
                // carrying just the message.
                if (response.exception.type == typeof(APILoggingException).FullName)
                    throw new APILoggingException(response.exception.message);
                throw new ManagementException(response.exception.message);
            }
            return response.ReturnValue;
        }

        /// <summary>
        /// nameof makes the remote method name equal to the local method name, so renaming any of
        /// these methods changes which remote method is called.
        /// </summary>
        public void Initialize(string cacheId) { Execute(nameof(Initialize), cacheId); }
        public Hashtable GetSnmpPorts() { return (Hashtable)Execute(nameof(GetSnmpPorts)); }
        public ConfiguredCacheInfo[] GetAllConfiguredCaches() { return (ConfiguredCacheInfo[])Execute(nameof(GetAllConfiguredCaches)); }
        public ConfiguredCacheInfo GetCacheConfigurationInfo() { return (ConfiguredCacheInfo)Execute(nameof(GetCacheConfigurationInfo)); }
        public CacheNodeStatistics[] GetCacheStatistics() { return (CacheNodeStatistics[])Execute(nameof(GetCacheStatistics)); }
        public double? GetPercentageCPUUsage() { return (double?)Execute(nameof(GetPercentageCPUUsage)); }
        /// <summary>
        /// The string array is wrapped in an object array so it travels as one parameter. Passed
        /// directly, array covariance would make it the params array itself and send each source as
        /// a separate argument.
        /// </summary>
        public void RegisterEventViewerEvents(string[] sources) { Execute(nameof(RegisterEventViewerEvents), new object[] { sources }); }
        public void UnRegisterEventViewerEvents() { Execute(nameof(UnRegisterEventViewerEvents)); }
        public EventViewerEvent[] GetLatestEvents() { return (EventViewerEvent[])Execute(nameof(GetLatestEvents)); }
        public string GetClusterNIC() { return (string)Execute(nameof(GetClusterNIC)); }
        public string GetSocketServerNIC() { return (string)Execute(nameof(GetSocketServerNIC)); }
        public string GetNICForIP(string ip) { return (string)Execute(nameof(GetNICForIP), ip); }
        public Node[] GetCacheServers() { return (Node[])Execute(nameof(GetCacheServers)); }
        public Node[] GetUpdatedCacheServers() { return (Node[])Execute(nameof(GetUpdatedCacheServers)); }
        public ServerNode[] GetRunningCacheServers() { return (ServerNode[])Execute(nameof(GetRunningCacheServers)); }
        public ServerNode[] GetUpdatedRunningCacheServers() { return (ServerNode[])Execute(nameof(GetUpdatedRunningCacheServers)); }
        public ClientNode[] GetCacheClients() { return (ClientNode[])Execute(nameof(GetCacheClients)); }
        public ClientNode[] GetUpdatedCacheClients() { return (ClientNode[])Execute(nameof(GetUpdatedCacheClients)); }
        public MC.ClientProcessStats[] GetClientProcessStats() { return (MC.ClientProcessStats[])Execute(nameof(GetClientProcessStats)); }
        public void StartAPILogging(string cacheId, string monitorId, string version) { Execute(nameof(StartAPILogging), cacheId, monitorId, version); }
        public void StopAPILogging(string cacheId, string monitorId) { Execute(nameof(StopAPILogging), cacheId, monitorId); }
        public List<APIRuntimeLogItem> GetAPILogData(string cacheId, string monitorId) { return (List<APIRuntimeLogItem>)Execute(nameof(GetAPILogData), cacheId, monitorId); }
        public Dictionary<string, TopicStats> GetTopicStats() { return (Dictionary<string, TopicStats>)Execute(nameof(GetTopicStats)); }
        /// <summary>
        /// Unlike the double? cast in GetPercentageCPUUsage, this plain double cast needs a boxed
        /// double and throws when the reply is null.
        /// </summary>
        public double GetCounterValue(string counterName, string category, string cacheId, bool replica) { return (double)Execute(nameof(GetCounterValue), counterName, category, cacheId, replica); }
        public bool GetCountersInfo() { return (bool)Execute(nameof(GetCountersInfo)); }
    }
}
