/*
 * Adapts the cache library's logger interface to a Microsoft.Extensions.Logging logger so the
 * security provider can report errors into the host's logging. Only the two Error overloads
 * forward anything, and the level flags report error as the only enabled level. Every other member
 * throws NotImplementedException.
 */
using Alachisoft.NCache.Common.Logger;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    internal class SecurityLoggerWeb : Alachisoft.NCache.Common.Logger.ILogger
    {
        /// <summary>
        /// Stores the logger; a null logger is accepted, and Error then does nothing.
        /// </summary>
        public SecurityLoggerWeb(Microsoft.Extensions.Logging.ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Info, warning, debug and fatal are reported as disabled; error is the only level that
        /// reports enabled.
        /// </summary>
        public bool IsInfoEnabled => false;

        public bool IsErrorEnabled => true;

        public bool IsWarnEnabled => false;

        public bool IsDebugEnabled => false;

        public bool IsFatalEnabled => false;

        /// <summary>
        /// Target for the forwarded error messages; it is fixed at construction.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger Logger { get; }

        /// <summary>
        /// Close, flush, level changes and the Initialize overloads all throw
        /// NotImplementedException, so this adapter can't be configured through that interface.
        /// </summary>
        public void Close()
        {
            throw new NotImplementedException();
        }
        public void CriticalInfo(string message)
        {
            throw new NotImplementedException();
        }

        public void CriticalInfo(string module, string message)
        {
            throw new NotImplementedException();
        }

        public void Debug(string message)
        {
            throw new NotImplementedException();
        }

        public void Debug(string module, string message)
        {
            throw new NotImplementedException();
        }

        public void DevTrace(string message)
        {
            throw new NotImplementedException();
        }

        public void DevTrace(string module, string message)
        {
            throw new NotImplementedException();
        }

        public void Error(string message)
        {
            // The null-conditional call turns a missing logger into a no-op.
            Logger?.LogError(message);
        }

        public void Error(string module, string message)
        {
            // The module argument is dropped; only the message text reaches the logger.
            Logger?.LogError(message);
        }

        public void Fatal(string message)
        {
            throw new NotImplementedException();
        }

        public void Fatal(string module, string message)
        {
            throw new NotImplementedException();
        }

        public void Flush()
        {
            throw new NotImplementedException();
        }

        public void Info(string message)
        {
            throw new NotImplementedException();
        }

        public void Info(string module, string message)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// All the Initialize overloads throw like the other members, whatever properties are
        /// passed.
        /// </summary>
        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isBridgeCache = false)
        {
            throw new NotImplementedException();
        }

        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false)
        {
            throw new NotImplementedException();
        }

        public void Initialize(LoggerNames loggerName, bool isBridgeCache = false)
        {
            throw new NotImplementedException();
        }

        public void Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache = false)
        {
            throw new NotImplementedException();
        }

        public void Initialize(string loggerName, string cacheName, bool isBridgeCache = false)
        {
            throw new NotImplementedException();
        }

        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false, bool addConsoleAppender = false, Hashtable otelMapping = null)
        {
            throw new NotImplementedException();
        }

        public void Initialize(LoggerNames loggerName, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            throw new NotImplementedException();
        }

        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            throw new NotImplementedException();
        }

        public void Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            throw new NotImplementedException();
        }

        public void SetLevel(string levelName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Warnings throw rather than log, even though IsWarnEnabled reports false.
        /// </summary>
        public void Warn(string message)
        {
            throw new NotImplementedException();
        }

        public void Warn(string module, string message)
        {
            throw new NotImplementedException();
        }
    }
}
