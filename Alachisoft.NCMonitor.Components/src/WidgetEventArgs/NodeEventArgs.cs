using System;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.WidgetEventArgs
{
    /// <summary>A node that left, with the counter whose graph loses it when there is one.</summary>
    public class NodeEventArgs : EventArgs
    {
        public Node Node { get; set; }
        public string Counter { get; set; }
        public string ClientContext { get; set; }
    }
}
