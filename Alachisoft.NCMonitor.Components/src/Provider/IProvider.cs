using Alachisoft.NCMonitor.Components.Controller;
using Alachisoft.NCMonitor.Components.DOM;

namespace Alachisoft.NCMonitor.Components.Provider
{
    public interface IProvider
    {
        /// <summary>
        /// Called with the configuration before controllers are requested from this provider.
        /// </summary>
        void Initialize(IConfig config);

        /// <summary>
        /// Monitor node is used while re-initlization of child controllers 
        /// </summary>
        IController GetController(string name, bool getDirect = false);
    }
}
