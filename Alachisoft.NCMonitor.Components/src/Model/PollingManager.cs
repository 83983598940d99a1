/*
 * Runs registered stats collectors on a fixed cadence from one dedicated thread. Tasks are kept in
 * a table keyed by TaskId. Each pass of Run hands every idle task to the thread pool, so a slow
 * collector does not hold up the loop and a busy one is skipped until its Busy flag clears. The
 * instance lock guards the task table and thread field, while _wait_mutex is the monitor the loop
 * sleeps on and that AddPollingTask pulses. Start begins polling, and Stop or Dispose ends it by
 * interrupting that wait.
 */
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System;
using Alachisoft.NCache.Common.Logger;
using Exception = System.Exception;

namespace Alachisoft.NCMonitor.Components.Model
{
    public class PollingManager : IDisposable
    {
        private const int MAX_TASKS = 10;

        private static PollingManager s_instance;
        public bool IsStarted { get; internal set; }
        /// <summary>
        /// Seconds between passes; Run multiplies it by 1000 to get milliseconds.
        /// </summary>
        private int _pollInterval = 1;
        private Thread _thread;
        private Dictionary<string, PollableStatsCollectorBase> _tasks = new Dictionary<string, PollableStatsCollectorBase>();
        private object _wait_mutex = new object();

        public PollingManager()
        {
        }

        public int PollInterval
        {
            get { return _pollInterval; }
            set { _pollInterval = value; }
        }

        public void Start()
        {
            lock (this)
            {
                if (_thread != null)
                    Stop();

                _thread = new Thread(Run);
                // A foreground thread, so the process stays alive until Stop interrupts it.
                _thread.IsBackground = false;
                _thread.Start();
                IsStarted = true;
            }
        }
        public void Stop()
        {
            lock (this)
            {
                if (_thread != null && _thread.IsAlive)
                {
                    try
                    {
                        // Wakes the loop from Monitor.Wait with a ThreadInterruptedException,
                        // which Run catches to exit. Clearing _thread below also fails the loop's
                        // while test.
                        _thread.Interrupt();
                    }
                    catch (Exception) { }
                    _thread = null;
                    IsStarted = false;
                }
            }
        }
        public bool AddPollingTask(PollableStatsCollectorBase task)
        {
            lock (this)
            {
                // Initialize runs before the duplicate check, so a task whose id is already
                // present is initialized yet still rejected with false.
                if (task != null)
                    task.Initialize();

                if (task != null && !_tasks.ContainsKey(task.TaskId))
                {
                    _tasks.Add(task.TaskId, task);
                    lock (_wait_mutex)
                    {
                        // Wakes Run both when it idles on an empty table and when it sleeps out an
                        // interval, so a new task gets its first run without waiting.
                        Monitor.PulseAll(_wait_mutex);
                    }

                    return true;
                }
            }
            return false;
        }
        public void RemovePollingTask(string taskId)
        {
            lock (this)
            {
                if (_tasks.ContainsKey(taskId))
                {
                    _tasks.Remove(taskId);
                }
            }
        }
        private void Run()
        {
            try
            {
                Stopwatch watch = new Stopwatch();

                while (_thread != null)
                {
                    lock (_wait_mutex)
                    {
                        // With no tasks, the loop blocks here with no timeout until AddPollingTask
                        // pulses.
                        if (_tasks.Count == 0)
                            Monitor.Wait(_wait_mutex);
                    }
                    watch.Start();

                    lock (this)
                    {
                        {
                            // Iterates a copy, so RemovePollingTask, which re-enters this lock,
                            // can change the table mid-loop.
                            foreach (KeyValuePair<string, PollableStatsCollectorBase> entry in new List<KeyValuePair<string, PollableStatsCollectorBase>>(_tasks))
                            {
                                if (entry.Value != null)
                                {
                                    PollableStatsCollectorBase task = entry.Value;
                                    if (task.IsCancelled)
                                    {
                                        RemovePollingTask(task.TaskId);
                                    }
                                    // Busy is set here and cleared in Execute's finally, so each
                                    // task has at most one run in flight.
                                    if (!task.Busy)
                                    {
                                        task.Busy = true;
                                        ThreadPool.QueueUserWorkItem(ExecuteTask, task);
                                    }
                                }
                            }
                        }
                    }
                    watch.Stop();
                    // Only dispatch time is measured, since the work runs on the pool. For
                    // example, with an interval of 1 and 30 ms spent queueing, the loop waits 970
                    // ms.
                    long sleepFor = _pollInterval * 1000 - watch.ElapsedMilliseconds;
                    watch.Reset();
                    if (sleepFor > 0)
                    {
                        lock (_wait_mutex)
                        {
                            Monitor.Wait(_wait_mutex, (int)(sleepFor));
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
        }
        private void ExecuteTask(object state)
        {
            PollableStatsCollectorBase task = state as PollableStatsCollectorBase;

            try
            {
                if (task != null)
                    task.Execute();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            lock (this)
            {
                Stop();

                foreach (KeyValuePair<string, PollableStatsCollectorBase> entry in _tasks)
                {
                    PollableStatsCollectorBase task = entry.Value;
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception) { }
                }
                _tasks.Clear();
            }
        }

        #endregion
    }
}
