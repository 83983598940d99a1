using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Watches one of this product's services on a machine by its service name: a service runs
    /// while its port answers (the loader and execution services on the loader service port, the
    /// cache service on the management port).
    /// </summary>
    public class ServiceControl : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        private readonly string _host;
        private readonly int _port;

        public ServiceControl(string machineName, string serviceName)
        {
            _host = machineName == "." || string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? IPAddress.Loopback.ToString() : machineName;
            _port = serviceName == "NCLoaderSvc" || serviceName == "NCExecutionSvc"
                ? ServiceConfiguration.GetLoaderServicePort : ServiceConfiguration.ManagementPort;
        }

        public bool IsRunning
        {
            get
            {
                using (TcpClient client = new TcpClient())
                {
                    try { return client.ConnectAsync(_host, _port).Wait(PollInterval); }
                    catch (Exception) { return false; }
                }
            }
        }

        /// <summary>Waits until the service runs or the timeout passes.</summary>
        public void WaitForStart(TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!IsRunning && DateTime.UtcNow < end)
                Thread.Sleep(PollInterval);
        }

        /// <summary>Waits until the service no longer runs or the timeout passes.</summary>
        public void WaitForStop(TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (IsRunning && DateTime.UtcNow < end)
                Thread.Sleep(PollInterval);
        }

        public void Dispose()
        {
        }
    }
}
