/*
 * Sends RESP diagnostics to the cache-server log held by SocketServer.Logger, fetched afresh on
 * every call so each entry reaches whichever log is current. Every method swallows its own
 * exceptions and does nothing when the log or its NCacheLog is null, so logging never fails a
 * caller. Critical and Warn write whenever a log exists, while Error and Detail also need the
 * matching level flag. Security adds an event-log warning.
 */
namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Routes RESP diagnostics into the NCache cache-server log.
    /// </summary>
    internal static class RespLog
    {
        /// <summary>
        /// True only when a log exists, detailed logs are on and NCacheLog is set; any exception
        /// reads as false.
        /// </summary>
        public static bool IsDetailedEnabled
        {
            get
            {
                try
                {
                    Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                    return logs != null && logs.IsDetailedLogsEnabled && logs.NCacheLog != null;
                }
                catch { return false; }
            }
        }

        public static bool IsErrorEnabled
        {
            get
            {
                try
                {
                    Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                    return logs != null && logs.IsErrorLogsEnabled && logs.NCacheLog != null;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns the underlying NCacheLog, or null when there is no log or reading it throws.
        /// </summary>
        public static Common.Logger.ILogger Logger
        {
            get
            {
                try
                {
                    Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                    return logs == null ? null : logs.NCacheLog;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// No level flag is checked, so critical entries are written whenever NCacheLog exists.
        /// </summary>
        public static void Critical(string module, string message)
        {
            try
            {
                Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                if (logs != null && logs.NCacheLog != null)
                {
                    logs.NCacheLog.CriticalInfo(module, message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs a RESP security event to the cache-server log and, as a warning, to the event log.
        /// </summary>
        public static void Security(string module, string message)
        {
            Critical(module, message);
            // Guarded separately so an event-log failure cannot affect the cache-log entry written
            // just before it.
            try { Common.AppUtil.LogEvent("NCache: " + module + " - " + message, System.Diagnostics.EventLogEntryType.Warning); } catch { }
        }

        public static void Warn(string module, string message)
        {
            try
            {
                Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                if (logs != null && logs.NCacheLog != null)
                {
                    logs.NCacheLog.Warn(module, message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike Warn, entries are dropped unless error logs are enabled, matching IsErrorEnabled.
        /// </summary>
        public static void Error(string module, string message)
        {
            try
            {
                Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                if (logs != null && logs.IsErrorLogsEnabled && logs.NCacheLog != null)
                {
                    logs.NCacheLog.Error(module, message);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs only when NCache's detailed logging is enabled.
        /// </summary>
        public static void Detail(string module, string message)
        {
            try
            {
                Alachisoft.NCache.Client.Logs logs = SocketServer.Logger;
                if (logs != null && logs.IsDetailedLogsEnabled && logs.NCacheLog != null)
                {
                    // Detail entries are written at Info level.
                    logs.NCacheLog.Info(module, message);
                }
            }
            catch { }
        }
    }
}
