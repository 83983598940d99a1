using System.Diagnostics.Tracing;

namespace Alachisoft.NCache.Common.Tracing
{
    /// <summary>Base of the product's event sources.</summary>
    public abstract class EventSourceBase : EventSource
    {
    }
}
