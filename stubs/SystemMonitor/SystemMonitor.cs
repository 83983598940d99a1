// Stand-in for the system-monitor ActiveX control and its interop assemblies (not served): a plain
// WinForms control that keeps the counter paths it is given and lists each with its value, read
// every second through System.Diagnostics.PerformanceCounter, with the members the monitor's
// perfmon widget calls. Counters are numbered from 1, as in the control.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace SystemMonitor
{
    public enum DisplayTypeConstants
    {
        sysmonLineGraph = 1,
        sysmonHistogram = 2,
        sysmonReport = 3
    }

    public interface ICounterItem
    {
        string Path { get; }
    }

    public interface ICounters
    {
        int Count { get; }
        ICounterItem this[object index] { get; }
        ICounterItem Add(string pathName);
    }
}

namespace AxSystemMonitor
{
    public class AxSystemMonitor : Control, ISupportInitialize, SystemMonitor.ICounters
    {
        private readonly List<CounterItem> _counters = new List<CounterItem>();
        private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

        private readonly Timer _sampler = new Timer { Interval = 1000 };

        public AxSystemMonitor()
        {
            Controls.Add(_list);
            _sampler.Tick += (s, e) => Sample();
            _sampler.Start();
        }

        /// <summary>Each counter's line: its path and its latest value, or why it has none.</summary>
        private void Sample()
        {
            for (int i = 0; i < _counters.Count; i++)
                _list.Items[i] = _counters[i].Path + "   " + _counters[i].Read();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _sampler.Dispose();
                _counters.ForEach(c => c.Dispose());
            }
            base.Dispose(disposing);
        }

        public SystemMonitor.ICounters Counters => this;
        public SystemMonitor.DisplayTypeConstants DisplayType { get; set; } = SystemMonitor.DisplayTypeConstants.sysmonLineGraph;
        public AxHost.State OcxState { get; set; }

        int SystemMonitor.ICounters.Count => _counters.Count;
        SystemMonitor.ICounterItem SystemMonitor.ICounters.this[object index] => _counters[Convert.ToInt32(index) - 1];

        SystemMonitor.ICounterItem SystemMonitor.ICounters.Add(string pathName)
        {
            CounterItem item = new CounterItem(pathName);
            _counters.Add(item);
            _list.Items.Add(pathName);
            return item;
        }

        public void BeginInit() { }
        public void EndInit() { }

        private sealed class CounterItem : SystemMonitor.ICounterItem, IDisposable
        {
            private System.Diagnostics.PerformanceCounter _counter;
            private string _error;

            public CounterItem(string path) { Path = path; }
            public string Path { get; }

            /// <summary>The counter's value now; a path of the form \category(instance)\counter.</summary>
            public string Read()
            {
                try
                {
                    if (_counter == null && _error == null)
                    {
                        string[] parts = Path.TrimStart('\\').Split('\\');
                        string category = parts[0], instance = string.Empty;
                        int open = category.IndexOf('(');
                        if (open > 0)
                        {
                            instance = category.Substring(open + 1).TrimEnd(')');
                            category = category.Substring(0, open);
                        }
                        // Mono publishes the processor counters under the older category name only.
                        if (category == "Processor Information" && !System.Diagnostics.PerformanceCounterCategory.Exists(category))
                            category = "Processor";
                        if (!System.Diagnostics.PerformanceCounterCategory.Exists(category))
                            throw new InvalidOperationException("No counter category '" + category + "' on this machine.");
                        _counter = new System.Diagnostics.PerformanceCounter(category, parts[1], instance, true);
                    }
                    return _error ?? _counter.NextValue().ToString("0.##");
                }
                catch (Exception e)
                {
                    _error = e.Message;
                    return _error;
                }
            }

            public void Dispose() { _counter?.Dispose(); }
        }
    }
}
