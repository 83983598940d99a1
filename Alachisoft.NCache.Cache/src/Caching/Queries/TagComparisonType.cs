namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>How the tags of a call are matched against the tags of the items.</summary>
    public enum TagComparisonType
    {
    }
}
