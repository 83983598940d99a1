namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>A change to a data type that is to be written to the data source behind the cache.</summary>
    public class DSWriteToDataTypeOperation
    {
    }
}
