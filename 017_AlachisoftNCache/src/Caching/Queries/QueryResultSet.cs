namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>The result of a query the cache answers at once: the keys, or the entries, that matched.</summary>
    public class QueryResultSet
    {
    }
}
