/*
 * Declares a callback signature taking a ServerNode and TopicStats keyed by string.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void TopicStatsCollected(ServerNode node, Dictionary<string, TopicStats> topicStats);
}
