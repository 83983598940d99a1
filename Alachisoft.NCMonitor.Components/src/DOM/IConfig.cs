namespace Alachisoft.NCMonitor.Components.DOM
{
    /// <summary>Settings a provider is initialized with (a provider's init-args section).</summary>
    public interface IConfig
    {
    }
}
