using System;

namespace Alachisoft.NCMonitor.Components.View.Widget
{

    /// <summary>
    /// Provides a common interface for widget that can report
    /// stats on message topics.
    /// </summary>
    public interface ITopicStatsWidget : IClusterWidget
    {
        /// <summary>
        /// Delegate to call when Topic stats are collected.
        /// </summary>
        void OnTopicStats(object sender, WidgetEventArgs.TopicStatsEventArgs e);
    }
}
