namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>
    /// Matches changed items against the registered continuous queries. A cache is made with the
    /// cache's analyzer; none is registered where the cache runs no continuous queries.
    /// </summary>
    public class ActiveQueryAnalyzer
    {
    }
}
