using System;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Provides a common interface for widget that can report
    /// stats on Clinet's performance.
    /// </summary>
    public interface IClientProcessStatsWidget : IClusterWidget
    {
        /// <summary>
        /// Delegate to call when client process stats are collected.
        /// </summary>
        void OnClientProcessStats(object sender, WidgetEventArgs.ClientProcessStatsEventArgs e);
    }
}
