namespace Alachisoft.NCache.Client
{
    /// <summary>The level a log message is written at.</summary>
    public enum LogLevel
    {
        Info,
        Error,
        Debug
    }
}
