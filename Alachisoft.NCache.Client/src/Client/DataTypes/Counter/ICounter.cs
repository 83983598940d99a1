namespace Alachisoft.NCache.Client.DataTypes.Counter
{
    /// <summary>A counter kept in the cache.</summary>
    public interface ICounter
    {
        long Value { get; }
    }
}
