namespace Alachisoft.NCMonitor.Components.DOM.Controller
{
    /// <summary>One runtime argument a controller is initialized with.</summary>
    public interface IControllerArgument
    {
    }
}
