namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>What a continuous query sends with its notifications: keys only, metadata or the data.</summary>
    public class QueryDataFilters
    {
    }
}
