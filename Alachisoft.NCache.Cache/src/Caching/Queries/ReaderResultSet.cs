namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>One chunk of the rows of a query the client reads through a reader.</summary>
    public class ReaderResultSet
    {
    }
}
