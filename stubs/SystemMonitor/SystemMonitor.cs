// Stand-in for the system-monitor ActiveX control and its interop assemblies (not served): a plain
// WinForms control that keeps the counter paths it is given and lists them, with the members the
// monitor's perfmon widget calls. Counters are numbered from 1, as in the control.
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

        public AxSystemMonitor()
        {
            Controls.Add(_list);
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

        private sealed class CounterItem : SystemMonitor.ICounterItem
        {
            public CounterItem(string path) { Path = path; }
            public string Path { get; }
        }
    }
}
