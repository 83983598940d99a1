/*
 * Runs one command at a time against a loader server at a fixed address and port, opening a new
 * RemoteLoaderServer for each call and disposing it when the call ends. Before any command,
 * StartCommunicate tries to initialize that connection and waits on a local Windows service
 * between tries. If every try fails it returns false, the command is skipped, and null comes back.
 * On the first such failure it also starts a background task that polls a local service until it
 * runs and then tells the listener set through RegisterServiceEventLister. The caller's thread and
 * that task share _started and _serviceDectionTask.
 */
using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Communication.Exceptions;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.CacheLoader;
using System.Threading.Tasks;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    public class LoaderRPCService
    {
        private string _serverIp;
        private int _port;
        private ILogger _logger;
        private bool _started;
        /// <summary>
        /// Set true only when a detection task is created and cleared after one log entry, so later
        /// failures that find a detection task already pending log nothing.
        /// </summary>
        private bool _thrownExceptionOnce;
        private IServiceEventListener _serviceEventListener;
        private Task _serviceDectionTask;

        internal LoaderRPCService(string server, int port, ILogger logger)
        {
            _serverIp = server;
            _port = port;
            _logger = logger;
        }

        /// <summary>
        /// Returns the server's reply boxed as object, or null when StartCommunicate gives up or
        /// the method type matches no case.
        /// </summary>
        internal object ExecuteCommandOnLoaderServer(MethodType methodType, string cacheId, LoaderConfig config)
        {
            using (RemoteLoaderServer olServer = new RemoteLoaderServer(_serverIp, _port))
            {
                if (StartCommunicate(olServer))
                {
                    switch (methodType)
                    {
                        case MethodType.StartLoader:
                            {
                                if (InstallationTypeProvider.Provider.IsJavaInstallation)
                                {

                                    // On Java installations a non-null string reply is wrapped in
                                    // an Exception that is returned, not thrown, so callers must
                                    // inspect the returned object's type; a null reply returns
                                    // null.
                                    string result = olServer.StartLoader(cacheId, config) as string;
                                    if (result != null)
                                    {
                                        return new Exception(result);
                                    }
                                    return result;
                                }
                                else
                                    return olServer.StartLoader(cacheId, config);
                            }
                        case MethodType.StopLoader:
                            return olServer.StopLoader(cacheId);
                        case MethodType.TaskCompletedStatus:
                            return olServer.TaskCompletedStatus(cacheId);
                        case MethodType.ServiceRunning:
                            return olServer.IsRunning();
                        case MethodType.GetRefreshedHints:
                            return olServer.GetRefreshedDatasets(cacheId, config);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only a ChannelException from the first Initialize is caught here; any other exception
        /// from it propagates to ExecuteCommandOnLoaderServer's caller.
        /// </summary>
        private bool StartCommunicate(RemoteLoaderServer loaderServer)
        {
            int numOfTriesToRestartLoaderSvc = 2;
            // First try to start it
            int retryCounter = 0;
            while (true)
            {
                try
                {
                    loaderServer.Initialize(null, null, null);
                    return true;
                }
                catch (ChannelException ex)
                {
                    try
                    {
                        // If the local service is not running, this waits up to 20 seconds for it
                        // to start and then calls Initialize again; any exception in this step is
                        // swallowed so the loop moves on to the retry count.
                        using (ServiceControl control = new ServiceControl(Environment.MachineName, "NCExecutionSvc"))
                        {
                            if (!control.IsRunning)
                            {
                                control.WaitForStart(new TimeSpan(0, 0, 0, 20));
                            }
                        }
                        loaderServer.Initialize(null, null, null);
                        return true;
                    }
                    catch (Exception) { }

                    // With a limit of 2, the loop runs for retryCounter 0, 1 and 2, and it gives
                    // up on the third pass, after up to six Initialize calls.
                    if (retryCounter == numOfTriesToRestartLoaderSvc)
                    {
                        // A new detection task starts only when none is pending; the task clears
                        // this field once the service runs, so a later run of failures can start
                        // another.
                        if (_serviceDectionTask == null)
                        {
                            _thrownExceptionOnce = true;
                            _started = true;
                            _serviceDectionTask = new Task(ServiceDetectionTask, new object());
                            _serviceDectionTask.Start();
                        }
                        if (_logger != null && _thrownExceptionOnce)
                        {
                            _logger.Error("OutprocStartupLoader.StartCommunicate()", ex.ToString());
                            _thrownExceptionOnce = false;
                        }
                        return false;
                    }

                    retryCounter++;
                    continue;
                }
            }
        }

        /// <summary>
        /// The listener should be set before a detection task sees the service running, because
        /// ServiceDetectionTask calls it directly.
        /// </summary>
        internal void RegisterServiceEventLister(IServiceEventListener serviceEventListener)
        {
            _serviceEventListener = serviceEventListener;
        }

        /// <summary>
        /// runs when first attempt to connect to loader service fails.
        /// check periodically if it is started because we don't want to sever connection to it
        /// </summary>
        /// <param name="state"></param>
        private void ServiceDetectionTask(object state)
        {
            // Loops until the service reports running, then notifies the listener and clears both
            // _started and the task field; the 20-second pause happens only after an exception.
            while (_started)
            {
                try
                {
                    using (ServiceControl control = new ServiceControl(Environment.MachineName, "NCLoaderSvc"))
                    {
                        if (!control.IsRunning)
                        {
                            control.WaitForStart(new TimeSpan(0, 0, 0, 20));
                        }
                        if (control.IsRunning)
                        {
                            _serviceEventListener.OnServiceConnected();
                            _started = false;
                            _serviceDectionTask = null;
                        }
                    }
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 20));
                }
            }
        }
    }
}
