using System;
using Alachisoft.NCMonitor.Components.Delegates;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Provides a common interface for all cluster relaed widgets.
    /// </summary>
    public interface IClusterWidget
    {
        /// <summary>
        /// Delegate of node left event.
        /// </summary>
        WidgetNodeLeft OnNodeLeft { get; }


        /// <summary>
        /// Delegate of node removed event.
        /// </summary>
        WidgetNodeRemoved OnNodeRemoved { get; }

        
    }
}
