using System;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>A node's cache service, whose management calls an <see cref="ICacheServer"/> makes.</summary>
    public class CacheService : ServiceBase
    {
        /// <summary>The units of this installation's services, by the names the tools give them.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> s_units = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NCacheSvc", "ncached" },
            { "NCExecutionSvc", "ncexecution" },
            { "NCBridgeSvc", "ncachebridged" },
        };

        private readonly string _serviceName;

        protected CacheService(string server, int port) : base(server, port)
        {
        }

        /// <summary>The named service of the node (NCacheSvc, NCExecutionSvc), to start or stop it.</summary>
        public CacheService(string serviceName, string server, int port) : base(server, port)
        {
            _serviceName = serviceName;
        }

        public void Start(TimeSpan timeout) => ControlService(s_units[_serviceName], "start", timeout);

        public void Stop(TimeSpan timeout) => ControlService(s_units[_serviceName], "stop", timeout);


        /// <summary>Connects to the service; a ManagementException when it cannot within the timeout.</summary>
        public virtual ICacheServer GetCacheServer(TimeSpan timeout)
        {
            return new NCacheRPCService(ServerName, Port).GetCacheServer(timeout);
        }

        /// <param name="ignoreInitialization">Kept for the callers that pass it; the connection is ready either way.</param>
        public ICacheServer GetCacheServer(TimeSpan timeout, bool ignoreInitialization)
        {
            return GetCacheServer(timeout);
        }

        /// <summary>Starts or stops the systemd unit of this machine's service; only this machine's services can be controlled so.</summary>
        protected void ControlService(string unit, string action, TimeSpan timeout)
        {
            var local = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            if (!Array.Exists(System.Net.Dns.GetHostAddresses(ServerName), a => System.Net.IPAddress.IsLoopback(a) || Array.IndexOf(local, a) >= 0))
                throw new Runtime.Exceptions.ManagementException("The service of node " + ServerName + " can only be controlled on that node.");
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("systemctl", action + " " + unit) { RedirectStandardError = true }))
            {
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                    throw new Runtime.Exceptions.ManagementException("The service did not " + action + " within " + timeout + ".");
                if (process.ExitCode != 0)
                    throw new Runtime.Exceptions.ManagementException(process.StandardError.ReadToEnd().Trim());
            }
        }
    }
}
