/*
 * Polls, on its own background thread, the status of a loading task for one tag through the
 * cache's CacheLoaderManager and reports the outcome through OnTagLoadingTaskCompleted. A
 * completed status is reported with the loader's own result; a null status, or the error limit, is
 * reported as Failed. Start creates the thread and sets Running; Stop clears Running and
 * interrupts the thread. The loop reads the volatile Running flag on each pass, so a Stop from
 * another thread ends it at the next check.
 */
using Alachisoft.NCache.Common.Logger;
using System;
using System.Threading;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.CacheLoader;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    internal class LoaderSvcHeartbeatTask
    {
        /// <summary>
        /// Two seconds in milliseconds, used both as the wait between polls and as the pause after
        /// an error.
        /// </summary>
        private const int PoolingThreshold = 1000 * 2;
        private Thread _thread;
        private volatile bool _running;
        private readonly object _mutex;
        /// <summary>
        /// Run's retryCount is shared by both error handlers and never reset, so failures at counts
        /// 0 to 3 sleep and retry, and the fifth failure overall logs and reports Failed.
        /// </summary>
        private const int Retries = 4;
        private readonly ILogger _ncLogger;
        private readonly CacheRuntimeContext _context;
        private readonly string _tag;

        public LoaderSvcHeartbeatTask(CacheRuntimeContext context, string tag)
        {
            _mutex = new object();
            Running = false;
            _context = context;
            _ncLogger = context.GardaRiaLog;
            _tag = tag;
        }


        public bool Running
        {
            get { return _running; }
            set { _running = value; }
        }

        /// <summary>
        /// Starts the loader service heartbeat task.
        /// </summary>
        public void Start()
        {
            lock (_mutex)
            {
                // The thread is created only once; later calls to Start reuse the same Thread
                // object.
                if (_thread == null)
                {
                    // Stop's interrupt may find Run asleep outside its handler; it ends the thread there.
                    _thread = new Thread(() => { try { Run(); } catch (ThreadInterruptedException) { } });
                }
                // Set before the thread starts so Run's first check of Running does not end the
                // loop at once.
                Running = true;
                _thread.Name = "LoaderSvcHeartbeat";
                _thread.IsBackground = true;
                _thread.Start();
                if (_ncLogger != null && _ncLogger.IsDebugEnabled) _ncLogger.Debug("LoaderSvcTask.Start()", "Loader svc heartbeat task started.");
            }
        }

        /// <summary>
        /// Stops the loader service heartbeat task.
        /// </summary>
        public void Stop()
        {
            lock (_mutex)
            {
                if (_ncLogger != null && _ncLogger.IsDebugEnabled) _ncLogger.Debug("LoaderSvcTask.Stop()", "Loader svc heartbeat task stopping.");
                Running = false;
                // Clearing Running alone ends the loop at its next check; the interrupt also cuts
                // short any current two-second sleep.
                if (_thread != null && _thread.IsAlive) _thread.Interrupt();
            }
        }

        /// <summary>
        /// Main work routine of the thread.
        /// </summary>
        private void Run()
        {
            // We use the retry count variable to prevent retrying errors. if same error
            // continue to pop up, we log it and exit.
            int retryCount = 0;
            while (Running)
            {
                bool isConnected = false;
                // When the context or CRMgr is null nothing is polled, isConnected stays false,
                // and the loop keeps sleeping until Stop is called.
                if (_context != null && _context.CRMgr != null)
                {
                    try
                    {
                        LoaderStatusInfo loaderStatus = _context.CRMgr.CacheLoaderManager.TaskCompletedStatus;
                        if (loaderStatus != null)
                        {
                            isConnected = loaderStatus.IsCompleted;

                            if (isConnected)
                            {
                                if (_ncLogger != null && _ncLogger.IsDebugEnabled) _ncLogger.Debug("LoaderSvcTask.Run()", "loader service reported task as completed with result " + loaderStatus.LoaderStatus);
                                _context.CRMgr.CacheLoaderManager.OnTagLoadingTaskCompleted(loaderStatus.LoaderStatus, _tag, loaderStatus.UserContext);
                                // Clearing Running ends the loop after this pass, and because
                                // isConnected is true the closing sleep is skipped.
                                Running = false;
                            }
                            if (_ncLogger != null && _ncLogger.IsDebugEnabled)
                                _ncLogger.Debug("LoaderSvcTask.Run()", " loader task is still running");
                        }
                        else
                        {
                            if (_ncLogger != null && _ncLogger.IsDebugEnabled)
                                _ncLogger.Debug("LoaderSvcTask.Run()", " loaderStatus is null");


                            // A null status counts as failure right away, with no retries.
                            if (_context != null && _context.CRMgr != null && _context.CRMgr.CacheLoaderManager != null)
                                _context.CRMgr.CacheLoaderManager.OnTagLoadingTaskCompleted(LoaderStatus.Failed, _tag, null);

                            break;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                    catch (ThreadInterruptedException)
                    {
                        break;
                    }
                    catch (Common.Communication.Exceptions.ChannelException ce)
                    {
                        if (retryCount == Retries)
                        {
                            if (_ncLogger != null && _ncLogger.IsErrorEnabled)
                                _ncLogger.Error("LoaderSvcTask.Run(). ChannelException", ce.ToString());

                            if (_context != null && _context.CRMgr != null && _context.CRMgr.CacheLoaderManager != null)
                                _context.CRMgr.CacheLoaderManager.OnTagLoadingTaskCompleted(LoaderStatus.Failed, _tag, null);

                            break;
                        }
                        // An interrupt during this sleep is not caught by this handler; it ends the
                        // thread where Start runs it.
                        Thread.Sleep(PoolingThreshold); // Rest for a while on ErrorState..
                        retryCount++;
                    
                    }
                    catch (Exception e)
                    {
                        if (retryCount == Retries)
                        {
                            if (_ncLogger != null && _ncLogger.IsErrorEnabled)
                                _ncLogger.Error("LoaderSvcTask.Run(). Exception", e.ToString());

                            if (_context != null && _context.CRMgr != null)
                                _context.CRMgr.CacheLoaderManager.OnTagLoadingTaskCompleted(LoaderStatus.Failed, _tag, null);

                            break;
                        }
                        Thread.Sleep(PoolingThreshold); // Rest for a while on ErrorState..
                        retryCount++;
                    }

                }

                // isConnected is true only after completion, so every unfinished poll waits here;
                // on the error path this adds to the handler's own sleep, making about four
                // seconds between attempts.
                if (!isConnected)
                    Thread.Sleep(PoolingThreshold);
            }
        }
    }
}
