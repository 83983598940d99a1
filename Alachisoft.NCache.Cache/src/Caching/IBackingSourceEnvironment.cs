namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// The data source a value is shaped for when a data format service hands it on; none of the
    /// format services here shape values differently for one, so it carries no members.
    /// </summary>
    public interface IBackingSourceEnvironment
    {
    }
}
