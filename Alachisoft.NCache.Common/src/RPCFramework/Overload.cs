namespace Alachisoft.NCache.Common.RPCFramework
{
    /// <summary>Which of a served method's overloads a call runs: the first one that takes its arguments by default.</summary>
    public enum Overload
    {
        Default
    }
}
