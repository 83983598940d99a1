/*
 * Cluster widgets implementing this take a cluster health handler on top of the node-left and
 * node-removed delegates required by IClusterWidget.
 */
using Alachisoft.NCache.Common.Monitoring;

using Alachisoft.NCMonitor.Components.Delegates;
using Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    public interface IClusterHealthWidget : IClusterWidget
    {
        void OnClusterHealthDetails(object sender, ClusterHealthEventArgs e);
    }
}
