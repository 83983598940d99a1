using System;

namespace Alachisoft.NCMonitor.Components.WidgetEventArgs
{
    /// <summary>One counter reading of one node, drawn as one point of a graph.</summary>
    public class GraphEventArgs : EventArgs
    {
        public string Node { get; set; }
        public string Counter { get; set; }
        public double Value { get; set; }
        public bool IsReplica { get; set; }
        public bool IfStatsSourceIP { get; set; }
        public string ClientContext { get; set; }
    }
}
