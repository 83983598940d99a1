namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Travels with every cache event to its listeners.
    /// </summary>
    public class EventContext
    {
        /// <summary>The item the event is about, where the raiser gives it.</summary>
        public object Item { get; set; }
    }
}
