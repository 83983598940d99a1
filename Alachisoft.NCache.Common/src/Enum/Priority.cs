namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>How urgent a message between cluster members is.</summary>
    public enum Priority
    {
        Critical,
        High,
        Normal,
        Low
    }
}
