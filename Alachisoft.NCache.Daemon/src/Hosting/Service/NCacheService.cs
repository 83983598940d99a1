/*
 * Defines three hosted background services. NCacheBridgeService and NCacheExecutionService start
 * and stop their hosts in StartAsync and StopAsync, and their ExecuteAsync loops on a one-second
 * delay until cancellation. NCacheService loads the service configuration and creates the
 * ServiceHost in its constructor, then starts a BillingManager whose StopCachesRequested event
 * stops every cache. Billing failures are logged as warnings and do not stop the service, but
 * configuration or host failures are rethrown. On Linux it logs start and stop events and
 * registers a SIGTERM handler that runs the same stop sequence; Dispose stops billing.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.TLS;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.HostingService.Metering.Misc;
using Alachisoft.NCache.Hosting.Service.Metering.Billing;
using Alachisoft.NCache.SocketServer;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.Hosting.Service{
public class NCacheBridgeService : BackgroundService
{
        /// <summary>
        /// Created together with the service, so Start and Stop always have a host to act on.
        /// </summary>
        NBridgeHost _bridgeHost = new NBridgeHost();
        public NCacheBridgeService()
        {
           
        }

        public  override Task StartAsync(CancellationToken cancellationToken)
        {
            _bridgeHost.Start();
            
            return Task.CompletedTask;
        }
        public override Task StopAsync(CancellationToken cancellationToken)
        {          
            _bridgeHost.Stop();
            return Task.CompletedTask;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Task.Delay throws OperationCanceledException once the token is cancelled, which
                // ends the loop.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
    public class NCacheExecutionService : BackgroundService
    {
       
        /// <summary>
        /// Created together with the service; OnStart and OnStop are the only calls made on it.
        /// </summary>
        NLoaderHost _loaderHost = new NLoaderHost();
        public NCacheExecutionService()
        {
           
        }

        public  override Task StartAsync(CancellationToken cancellationToken)
        {
            _loaderHost.OnStart();
            
            return Task.CompletedTask;
        }
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _loaderHost.OnStop();
            return Task.CompletedTask;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
public class NCacheService : BackgroundService
{
    private ServiceHost? _serviceHost;
    private static PosixSignalRegistration? _sigtermRegistration;
    private static PosixSignalRegistration? _sighupRegistration;
    BillingManager? _billingManager;

    public NCacheService() 
    {
        try
            {              
                // Configuration is loaded before the ServiceHost is built; a failure in either
                // reaches the outer catch and is rethrown.
                ServiceConfiguration.Load();
                _serviceHost = new ServiceHost();
            try
            {
                // The ServiceHost already exists at this point, so StopAllCaches always has a host
                // to act on when billing raises the event.
                _billingManager = new BillingManager();
                // Subscribed before Start, so a stop request raised while billing starts still
                // reaches StopAllCaches.
                _billingManager.StopCachesRequested +=StopAllCaches;
                _billingManager.Start();
                AppUtil.LogEvent("NCacheSvc", $"NCacheService() : Billing Manager started successfully", EventLogEntryType.Information, EventCategories.Information, EventID.NCacheGeneral);

            }
            catch (Exception e)
            {
                // The service continues without billing; the exception is logged as a warning with
                // only its message.
                AppUtil.LogEvent("NCacheSvc", $"NCacheSvervice() : {e.Message}", EventLogEntryType.Warning, EventCategories.Error, EventID.NCacheGeneral);
            }
            }
        catch
            {
               
            // The bare rethrow keeps the original stack trace and aborts construction of the
            // service.
            throw;
            }
    }
        private void StopAllCaches(string message)
        {
            // Stops every cache in the host, prefixes the billing message with a fixed reason, and
            // then logs it as a warning event.
            _serviceHost.StopAllCaches("caches stopped by billing safety-net: " + message);
            AppUtil.LogEvent("NCacheSvc", $"NCacheServic.StopAllCaches : Caches stopped by billing safety-net: {message}", EventLogEntryType.Warning, EventCategories.Information, EventID.NCacheGeneral);
        }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        if(OperatingSystem.IsLinux())
        {
            Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "NCache daemon is starting... ",
                                                            EventLogEntryType.Information, EventCategories.Information,
                                                            EventID.NCacheStart);
        }
        // Starts the host first; the TLS renewal watcher starts after it.
        _serviceHost?.Start();
        TlsInitializationService.StartRenewalWatcher();

        if (OperatingSystem.IsLinux())
        {
            // The registration is static, so only the first instance to start registers; the
            // SIGTERM handler calls OnProcessExit on that instance.
            if (_sigtermRegistration == null)
            {
                _sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ =>
                {
                    OnProcessExit();
                });
            }
           
                Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "NCache daemon has started.",
                                                            EventLogEntryType.Information, EventCategories.Information,
                                                            EventID.NCacheStart);
        }

        return Task.CompletedTask;
    }
        public override Task StopAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsLinux())
        {
            Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "NCache daemon is stopping... ",
                                                            EventLogEntryType.Information, EventCategories.Information,
                                                            EventID.NCacheStart);
        }
        // Blocks until the TLS watcher has stopped, then stops the host, reversing the start
        // order.
        TlsInitializationService.StopRenewalWatcherAsync().Wait();
        _serviceHost?.Stop();
        if (OperatingSystem.IsLinux())
        {

            Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "NCache daemon has stopped.",
                                                            EventLogEntryType.Information, EventCategories.Information,
                                                            EventID.NCacheStart);
        }
        return Task.CompletedTask;
    }
        public override void Dispose()
        {
            try
            {
                // Any exception from stopping billing is logged rather than thrown, including the
                // case where the constructor never created a manager.
                _billingManager!.Stop();
            }
            catch (Exception ex)
            {
                Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "NCacheService.Dispose" + ex.Message, EventLogEntryType.Error, EventCategories.Error, EventID.NCacheGeneral);
            }
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop also ends at once when no ServiceHost was created.
        while (!stoppingToken.IsCancellationRequested && _serviceHost != null)
        {
            await Task.Delay(1000, stoppingToken);
        }
    }

    private void OnProcessExit()
    {
        try
        {
            // StopAsync does its work synchronously, so the log below is written after the stop
            // finishes. Any exception skips that log and is swallowed by the empty catch.
            StopAsync(CancellationToken.None);
                Alachisoft.NCache.Common.AppUtil.LogEvent("NCacheSvc", "Stopping NCache daemon. ",
                                                                EventLogEntryType.Information, EventCategories.Information,
                                                                EventID.NCacheStart);
            }
        catch (Exception)
        {
        }
    }
}
}
