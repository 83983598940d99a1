/*
 * Writes messages through one lazily created logger per logger name, shared by the whole process.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Client
{
    /// <summary>The process-wide logs of the client, each opened on its first use.</summary>
    internal static class NCacheLog
    {
        internal static class LoggerNames
        {
            internal const Common.Logger.LoggerNames ClientLogs = Common.Logger.LoggerNames.ClientLogs;
        }

        private static readonly Dictionary<Common.Logger.LoggerNames, NCacheLogger> s_loggers = new Dictionary<Common.Logger.LoggerNames, NCacheLogger>();

        public static void Info(Common.Logger.LoggerNames loggerName, string module, string message)
        {
            NCacheLogger logger;
            // Lookup and creation happen under one lock, so two threads cannot initialize two
            // loggers for the same name. The message itself is written outside the lock.
            lock (s_loggers)
            {
                if (!s_loggers.TryGetValue(loggerName, out logger))
                {
                    logger = new NCacheLogger();
                    logger.Initialize(loggerName);
                    s_loggers[loggerName] = logger;
                }
            }
            logger.Info(module, message);
        }
    }
}
