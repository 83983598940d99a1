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
        private Thread _worker;
        private bool _windingUp;
        private bool _busy;

        public void Start()
        {
            lock (_tasks)
            {
                if (_worker != null) return;
                _windingUp = false;
                _worker = new Thread(Run) { IsBackground = true, Name = "AsyncProcessor" };
                _worker.Start();
            }
        }

        public void Stop()
        {
            Thread worker;
            lock (_tasks)
            {
                worker = _worker;
                _worker = null;
                _tasks.Clear();
                Monitor.PulseAll(_tasks);
            }
            worker?.Interrupt();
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
                while ((_tasks.Count > 0 || _busy) && _worker != null)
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
                            if (_worker != Thread.CurrentThread) return;
                            Monitor.Wait(_tasks);
                        }
                        task = _tasks.Dequeue();
                        _busy = true;
                    }
                    try { task.Process(); }
                    catch (ThreadInterruptedException) { throw; }
                    catch (System.Exception) { }
                    finally
                    {
                        lock (_tasks)
                        {
                            _busy = false;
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
