namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A shared (portable) type of a cache's data-sharing configuration, with its type id.</summary>
    public class Type
    {
        public string ID { get; set; }
    }
}
