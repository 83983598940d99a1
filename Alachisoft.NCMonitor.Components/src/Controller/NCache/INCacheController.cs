/*
 * Extends IController with an initialization overload that takes an array of controller arguments.
 */
using Alachisoft.NCMonitor.Components.DOM.Controller;

namespace Alachisoft.NCMonitor.Components.Controller.NCache
{
    public interface INCacheController : IController
    {
        void Initialize(IControllerArgument[] arguments);
    }
}
