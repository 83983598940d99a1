/*
 * Defines the logging contract. Three Initialize overloads choose where a log goes: a cache's
 * settings and identity, or a process-wide LoggerNames log, optionally per cache. The Is*Enabled
 * flags let callers skip building messages for levels that are off, and each level has a
 * message-only and a module-tagged form.
 */
using System.Collections;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// Leveled logging used throughout the cache, the service and the tools.
    /// </summary>
    public interface ILogger
    {
        bool IsInfoEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsDebugEnabled { get; }
        bool IsFatalEnabled { get; }

        /// <summary>
        /// NCacheLogger returns the name of the log file it opened.
        /// </summary>
        string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache, bool addConsoleAppender);
        void Initialize(LoggerNames loggerName, bool isBridgeCache, bool addConsoleAppender);
        void Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache, bool addConsoleAppender);

        void Error(string message);
        void Error(string module, string message);
        void Fatal(string message);
        void Fatal(string module, string message);
        void CriticalInfo(string message);
        void CriticalInfo(string module, string message);
        void Info(string message);
        void Info(string module, string message);
        void Warn(string message);
        void Warn(string module, string message);
        void Debug(string message);
        void Debug(string module, string message);

        void Flush();
    }
}
