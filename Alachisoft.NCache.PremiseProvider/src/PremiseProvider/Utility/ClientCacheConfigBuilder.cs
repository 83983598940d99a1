using System;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    /// <summary>Reads the client settings a cache's configuration gives its clients.</summary>
    public static class ClientCacheConfigBuilder
    {
        /// <summary>Whether a client log level is the detailed one ("debug"); the other level is "error".</summary>
        public static bool IsDetailedLogLevel(string logLevel)
        {
            return string.Equals(logLevel, "debug", StringComparison.OrdinalIgnoreCase);
        }
    }
}
