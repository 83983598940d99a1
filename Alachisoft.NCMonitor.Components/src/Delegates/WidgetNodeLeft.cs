/*
 * Event-handler style signature: a sender object plus NodeEventArgs describing the node.
 */
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void WidgetNodeLeft(object sender, NodeEventArgs args);
}
