/*
 * Event-handler style signature: a sender object plus TopicStatsEventArgs for topic details.
 */
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void TopicStatsDetails(object sender, TopicStatsEventArgs args);
}
