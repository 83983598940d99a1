using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.WidgetEventArgs
{
    /// <summary>The latest events of a node's event log.</summary>
    public class EventViewerEventArgs : EventArgs
    {
        public string Node { get; set; }
        public List<EventViewerEvent> EventDetails { get; set; }
    }

    /// <summary>The client processes a node serves.</summary>
    public class ClientProcessStatsEventArgs : EventArgs
    {
        public string Node { get; set; }
        public List<ClientProcessStats> ClientProcessStatsList { get; set; }
    }

    /// <summary>The topics of a node, by name.</summary>
    public class TopicStatsEventArgs : EventArgs
    {
        public string Node { get; set; }
        public Dictionary<string, TopicStats> TopicStatsDic { get; set; }
    }
}
