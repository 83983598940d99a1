using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring.APILogging;
using Alachisoft.NCMonitor.Components.DOM.View;
using Alachisoft.NCMonitor.Components.WidgetEventArgs;

namespace Alachisoft.NCMonitor.Components.View.Widget
{
    /// <summary>
    /// Does not extend IClusterWidget, so implementers receive no node left or removed delegates.
    /// </summary>
    public interface IAPILogsViewWidget
    {
        /// <summary>
        /// Delegate to call when API logs are collected
        /// </summary>
        void OnAPILogsViewDetials(object sender, List<APIRuntimeLogItem> e);
    }
}
