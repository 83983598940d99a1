namespace Alachisoft.NCMonitor.Components.Util
{
    /// <summary>Names and sizes the monitor's controllers share.</summary>
    public static class Defines
    {
        /// <summary>Bytes in a megabyte.</summary>
        public const long MB = 1024 * 1024;

        /// <summary>Counter category of the cache servers.</summary>
        public const string NCACHE_CATEGORY = "NCache";

        /// <summary>Counter category of the cache clients.</summary>
        public const string NCACHE_CLIENT_CATEGORY = "NCache Client";

        /// <summary>The instance a memory graph configures in place of the cache's name.</summary>
        public const string NCache_Memory_Usage_Instance = "ncache-memory-usage";
    }
}
