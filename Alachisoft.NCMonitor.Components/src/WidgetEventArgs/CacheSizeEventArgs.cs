using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.WidgetEventArgs
{
    /// <summary>Cache sizes in MB, one entry per node in the same order in each list.</summary>
    public class CacheSizeEventArgs : EventArgs
    {
        public List<ServerNode> Node { get; } = new List<ServerNode>();
        public List<float> CacheSize { get; } = new List<float>();
        public List<float> TotalCacheSize { get; } = new List<float>();
        public bool IfSourceIP { get; set; }
    }
}
