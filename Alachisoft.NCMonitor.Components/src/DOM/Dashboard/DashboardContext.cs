namespace Alachisoft.NCMonitor.Components.DOM.Dashboard
{
    /// <summary>What the widgets of a dashboard share: whether the dashboard is the one shown.</summary>
    public class DashboardContext
    {
        public bool IsDashboardActive { get; set; }
    }
}
