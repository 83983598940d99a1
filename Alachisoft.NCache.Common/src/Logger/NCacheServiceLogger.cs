namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// The service process's own log: one file, NCacheService_&lt;time&gt;.txt in the log-files
    /// folder, opened on the first entry.
    /// </summary>
    public static class NCacheServiceLogger
    {
        private static readonly object _sync = new object();
        private static NCacheLogger _logger;

        public static void LogInfo(string message) => Logger.Info(message);

        public static void LogError(string message) => Logger.Error(message);

        private static NCacheLogger Logger
        {
            get
            {
                lock (_sync)
                {
                    if (_logger == null)
                    {
                        var logger = new NCacheLogger();
                        logger.Initialize(null, null, "NCacheService", false, false);
                        _logger = logger;
                    }
                    return _logger;
                }
            }
        }
    }
}
