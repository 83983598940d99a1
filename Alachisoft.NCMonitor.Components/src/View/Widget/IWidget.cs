using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components.DOM.View;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Widgets are set up through InitializeWidget and released through DisposeWidget, not
    /// IDisposable.
    /// </summary>
    public interface IWidget
    {
        /// <summary>
        /// Get and Set the default view.
        /// </summary>
        bool Default { get; set; }

        /// <summary>
        /// Initilaze widget.
        /// </summary>
        void InitializeWidget(ItemConfig itemConfig);

        /// <summary>
        /// Clean views objects.
        /// </summary>
        void DisposeWidget();
    }
}
