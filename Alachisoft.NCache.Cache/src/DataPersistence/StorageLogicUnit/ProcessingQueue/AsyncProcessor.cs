/*
 * Takes queued tasks in order and runs them on one or more worker threads. The queue itself is the
 * lock and the monitor: Enqueue and task completion pulse it, idle workers wait on it, and each
 * task runs outside the lock. Stop detaches the workers and interrupts them, while WindUpTask and
 * WaitForShutDown let the queue drain first. An exception thrown by a task is dropped so the
 * worker goes on.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common.Threading.AsyncProcessor;

namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.ProcessingQueue
{
    /// <summary>
    /// Runs queued tasks one after another on a background thread, in the order they came.
    /// </summary>
    internal class AsyncProcessor
    {
        private readonly Queue<IAsyncTask> _tasks = new Queue<IAsyncTask>();
        private readonly List<Thread> _workers = new List<Thread>();
        private readonly int _threadCount = 1;
        private bool _windingUp;
        private int _busy;

        public AsyncProcessor()
        {
        }

        /// <summary>Runs the tasks on <paramref name="threadCount"/> threads, each taking the next task in turn.</summary>
        public AsyncProcessor(int threadCount, bool isBackground, int priority)
        {
            // A count below one is raised to one, so 0 still gives one worker.
            _threadCount = System.Math.Max(1, threadCount);
        }

        public void Start()
        {
            lock (_tasks)
            {
                // A second Start while workers are listed does nothing.
                if (_workers.Count > 0) return;
                _windingUp = false;
                for (int i = 0; i < _threadCount; i++)
                {
                    Thread worker = new Thread(Run) { IsBackground = true, Name = "AsyncProcessor" };
                    _workers.Add(worker);
                    worker.Start();
                }
            }
        }

        public void Stop()
        {
            List<Thread> workers;
            lock (_tasks)
            {
                // Once a worker is off this list, Run returns the next time it finds the queue
                // empty; the interrupt wakes one blocked in Wait.
                workers = new List<Thread>(_workers);
                _workers.Clear();
                _tasks.Clear();
                Monitor.PulseAll(_tasks);
            }
            foreach (Thread worker in workers)
                worker.Interrupt();
        }

        public void Enqueue(IAsyncTask task)
        {
            lock (_tasks)
            {
                if (_windingUp) return;
                _tasks.Enqueue(task);
                Monitor.PulseAll(_tasks);
            }
        }

        /// <summary>Takes no new tasks; those already queued still run.</summary>
        public void WindUpTask()
        {
            lock (_tasks) _windingUp = true;
        }

        /// <summary>Waits up to <paramref name="interval"/> milliseconds for the queued tasks, then drops what is left.</summary>
        public void WaitForShutDown(long interval)
        {
            var clock = Stopwatch.StartNew();
            lock (_tasks)
            {
                // With no workers, whether never started or already stopped, nothing would drain
                // the queue, so the wait ends at once.
                while ((_tasks.Count > 0 || _busy > 0) && _workers.Count > 0)
                {
                    long left = interval - clock.ElapsedMilliseconds;
                    if (left <= 0) break;
                    Monitor.Wait(_tasks, (int)System.Math.Min(left, int.MaxValue));
                }
            }
            Stop();
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    IAsyncTask task;
                    lock (_tasks)
                    {
                        while (_tasks.Count == 0)
                        {
                            if (!_workers.Contains(Thread.CurrentThread)) return;
                            Monitor.Wait(_tasks);
                        }
                        task = _tasks.Dequeue();
                        // _busy rises under the same lock that dequeues, so a waiter never sees an
                        // empty queue and zero busy while a task has only been taken.
                        _busy++;
                    }
                    // An interrupt is passed on to end the thread; any other exception is
                    // swallowed so one failing task does not end the worker.
                    try { task.Process(); }
                    catch (ThreadInterruptedException) { throw; }
                    catch (System.Exception) { }
                    finally
                    {
                        lock (_tasks)
                        {
                            _busy--;
                            // Wakes WaitForShutDown so it can check again whether the queue has
                            // drained.
                            Monitor.PulseAll(_tasks);
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            }
        }
    }
}
