namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Also inherits the node left and removed delegates from IClusterWidget.
    /// </summary>
    public interface ICacheSizeWidget : IClusterWidget
    {
        /// <summary>
        /// Csche size event handler.
        /// </summary>
        void OnDrawCacheSize(object sender, WidgetEventArgs.CacheSizeEventArgs args);
    }
}
