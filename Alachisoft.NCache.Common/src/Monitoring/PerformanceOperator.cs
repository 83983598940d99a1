namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>How a counter setter changes a named counter.</summary>
    public enum PerformanceOperator
    {
        Increment,
        Decrement
    }
}
