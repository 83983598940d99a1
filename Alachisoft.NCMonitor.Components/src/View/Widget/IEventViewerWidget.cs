using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Provides common interface for events.
    /// </summary>
    public interface IEventViewerWidget
    {
        /// <summary>
        /// Event viewer event handler.
        /// </summary>
        void OnEventViewerDetails(object sender, EventViewerEventArgs e);
    }
}
