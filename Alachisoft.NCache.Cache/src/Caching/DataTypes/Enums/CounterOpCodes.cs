namespace Alachisoft.NCache.Caching.DataTypes.Enums
{
    /// <summary>
    /// Counter operations; the persistence names stand for the change recorded by the entry.
    /// </summary>
    public enum CounterOpCodes : byte
    {
        IncrementBy = 1,
        DecrementBy,
        GetValue,
        SetValue,
        Create,
        Delete,
        CreateCounter,
        Increment = IncrementBy,
        Get = GetValue,
        IncrementCounter = IncrementBy,
        UpdateCounter = SetValue
    }
}
