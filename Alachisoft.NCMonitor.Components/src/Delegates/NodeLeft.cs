/*
 * Declares a callback signature taking a cluster name and a Node.
 */
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Delegates
{
    public delegate void NodeLeft(string cluster, Node node);
}
