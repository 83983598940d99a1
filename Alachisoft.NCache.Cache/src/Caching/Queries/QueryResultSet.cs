namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>The result of a query the cache answers at once: the keys, or the entries, that matched.</summary>
    public class QueryResultSet
    {
        /// <summary>The id of the continuous query the result belongs to; null for a plain query.</summary>
        public string CQUniqueId { get; set; }
    }
}
