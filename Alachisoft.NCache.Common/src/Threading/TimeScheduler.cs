using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Threading
{
    /// <summary>Runs tasks again and again, each after the interval it asks for, until cancelled.</summary>
    public class TimeScheduler : IDisposable
    {
        /// <summary>A task the scheduler runs.</summary>
        public interface Task
        {
            bool IsCancelled();

            /// <summary>Milliseconds until the next run.</summary>
            long GetNextInterval();

            void Run();
        }

        private readonly List<System.Threading.Timer> _timers = new List<System.Threading.Timer>();
        private readonly List<Task> _pending = new List<Task>();
        private bool _running;

        public void AddTask(Task task)
        {
            lock (_timers)
            {
                if (_running) Schedule(task);
                else _pending.Add(task);
            }
        }

        public void Start()
        {
            lock (_timers)
            {
                _running = true;
                foreach (Task task in _pending) Schedule(task);
                _pending.Clear();
            }
        }

        public void Stop()
        {
            lock (_timers)
            {
                _running = false;
                foreach (System.Threading.Timer timer in _timers) timer.Dispose();
                _timers.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Schedule(Task task)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                if (task.IsCancelled())
                {
                    lock (_timers) { _timers.Remove(timer); timer.Dispose(); }
                    return;
                }
                try { task.Run(); }
                catch (Exception) { }
                lock (_timers)
                    if (_running && _timers.Contains(timer)) timer.Change(task.GetNextInterval(), System.Threading.Timeout.Infinite);
            });
            _timers.Add(timer);
            timer.Change(task.GetNextInterval(), System.Threading.Timeout.Infinite);
        }
    }
}
