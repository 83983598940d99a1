using System;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Provides a common interface for widget that can "draw" stats in a graph.
    /// </summary>
    public interface IGraphWidget:IClusterWidget
    {
        /// <summary>
        /// Get and Set the start time for graph widgets
        /// </summary>
        DateTime GraphStartTime { get; set; }

        /// <summary>
        /// Graph widget event handler.
        /// </summary>
        void OnDrawPoint(object sender, GraphEventArgs e);


     }
}
