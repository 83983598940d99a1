namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Travels with every cache event to its listeners.
    /// </summary>
    public class EventContext
    {
    }
}
