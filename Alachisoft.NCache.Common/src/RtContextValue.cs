namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// The kind of cache a process or a client works with.
    /// </summary>
    public enum RtContextValue
    {
        NCACHE,
        JVCACHE,
        NCACHEWEB,
        WEB
    }

    /// <summary>
    /// The kind of cache this process works with; a cache server process works with NCACHE.
    /// </summary>
    public static class RuntimeContext
    {
        public static RtContextValue CurrentContext { get; set; } = RtContextValue.NCACHE;
    }
}
