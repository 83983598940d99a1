namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>The result of a query that removes the items it matches.</summary>
    public class DeleteQueryResultSet
    {
    }
}
