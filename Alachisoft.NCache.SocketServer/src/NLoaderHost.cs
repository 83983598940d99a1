/*
 * OnStart loads the service configuration, creates a support logger for the loader server, wraps
 * that server as the RPC service's target, starts it and logs an information event naming the
 * port. OnStop stops the service only when OnStart has created it.
 */
using System.Diagnostics;
using System.Net;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.SocketServer.CacheLoader;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// Hosts the loader service: serves the loader server on the loopback address at the
    /// configured loader service port.
    /// </summary>
    public class NLoaderHost
    {
        private RPCService<LoaderServer> _loaderService;

        public void OnStart()
        {
            // Loaded before anything below reads ServiceConfiguration, including the port.
            ServiceConfiguration.Load();
            NCacheLogger logger = new NCacheLogger();
            logger.Initialize(LoggerNames.Support, "loader");
            _loaderService = new RPCService<LoaderServer>(new TargetObject<LoaderServer>(new LoaderServer(logger)));
            // Binding to loopback accepts connections from this machine only.
            _loaderService.Start(IPAddress.Loopback, ServiceConfiguration.GetLoaderServicePort);
            AppUtil.LogEvent("NCacheSvc", "Loader service listens on port " + ServiceConfiguration.GetLoaderServicePort, EventLogEntryType.Information, EventCategories.Information, EventID.NCacheGeneral);
        }

        public void OnStop()
        {
            if (_loaderService != null) _loaderService.Stop();
        }
    }
}
