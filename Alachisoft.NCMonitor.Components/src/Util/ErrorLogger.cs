using System;
using System.Diagnostics;
using Alachisoft.NCache.Common;
using Microsoft.Extensions.Logging;

namespace Alachisoft.NCMonitor.Components.Util
{
    /// <summary>
    /// Where the monitor's components report the failures they swallow: the logger the host gave,
    /// or else the system's event log.
    /// </summary>
    public static class ErrorLogger
    {
        private static ILogger s_logger;

        public static void InitializeLogger(ILogger logger)
        {
            s_logger = logger;
        }

        public static void WriteToLog(Exception exception)
        {
            if (s_logger != null)
                s_logger.LogError(exception, exception.Message);
            else
                AppUtil.LogEvent("NCacheMonitor: " + exception, EventLogEntryType.Error);
        }
    }
}
