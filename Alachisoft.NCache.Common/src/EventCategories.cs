namespace Alachisoft.NCache.Common
{
    /// <summary>Category numbers written with an event-log entry.</summary>
    public enum EventCategories : short
    {
        Error = 1,
        Information = 3
    }
}
