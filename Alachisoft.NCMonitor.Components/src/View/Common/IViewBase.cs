using Alachisoft.NCMonitor.Components.DOM.Preferences;

namespace Alachisoft.NCMonitor.Components.View.Common
{
    /// <summary>
    /// UpdateConfig takes no arguments, while UpdateSettings receives the preferences to apply.
    /// </summary>
    public interface IViewBase
    {

        /// <summary>
        /// Update view.
        /// </summary>
        void UpdateConfig();


        /// <summary>
        /// Update settings like colors, graph range.
        /// </summary>
        /// <param name="preferenceConfig"></param>
        void UpdateSettings(PreferenceConfig preferenceConfig);


    }
}
