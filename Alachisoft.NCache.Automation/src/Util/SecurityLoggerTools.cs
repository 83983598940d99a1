/*
 * Adapts the ILogger interface so that log calls from security code print on an IOutputConsole
 * supplied by a command-line tool. Only CriticalInfo and Error write anything, and only Error
 * reports itself as enabled, so callers that check the IsXxxEnabled flags first send just errors
 * here. Both write paths use the null-conditional operator, so a logger built with a null console
 * drops every message instead of throwing. The remaining members throw NotImplementedException.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Automation.ToolsOutput;

namespace Alachisoft.NCache.Automation.Util
{
    public class SecurityLoggerTools : ILogger
    {
        /// <summary>
        /// Target of every message this logger writes; it may be null.
        /// </summary>
        private IOutputConsole OutputConsole;

        /// <summary>
        /// Stores the console as given, without a null check, because each write checks it.
        /// </summary>
        public SecurityLoggerTools(IOutputConsole outputConsole)
        {
            OutputConsole = outputConsole;
        }

        /// <summary>
        /// Reports false so callers that test this flag skip Info calls.
        /// </summary>
        public bool IsInfoEnabled => false;

        /// <summary>
        /// The only flag that reports true, which matches the Error overloads being the ones that
        /// write.
        /// </summary>
        public bool IsErrorEnabled => true;

        public bool IsWarnEnabled => false;

        public bool IsDebugEnabled => false;

        public bool IsFatalEnabled => false;

        public void Close()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Writes the message as an ordinary line even though IsInfoEnabled is false, so it still
        /// reaches callers that log without checking the flags.
        /// </summary>
        public void CriticalInfo(string message)
        {
            OutputConsole?.WriteLine(message);
        }

        /// <summary>
        /// The module name is ignored and only the message is printed.
        /// </summary>
        public void CriticalInfo(string module, string message)
        {
            OutputConsole?.WriteLine(message);
        }

        public void Debug(string message)
        {
            throw new System.NotImplementedException();
        }

        public void Debug(string module, string message)
        {
            throw new System.NotImplementedException();
        }

        public void DevTrace(string message)
        {
            throw new System.NotImplementedException();
        }

        public void DevTrace(string module, string message)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Sends the message to the console's error line, so a console that separates error output
        /// shows it there.
        /// </summary>
        public void Error(string message)
        {
            OutputConsole?.WriteErrorLine(message);
        }

        /// <summary>
        /// Drops the module name and writes the message through WriteLine rather than
        /// WriteErrorLine.
        /// </summary>
        public void Error(string module, string message)
        {
            OutputConsole?.WriteLine(message);
        }

        public void Fatal(string message)
        {
            throw new System.NotImplementedException();
        }

        public void Fatal(string module, string message)
        {
            throw new System.NotImplementedException();
        }

        public void Flush()
        {
            throw new System.NotImplementedException();
        }

        public void Info(string message)
        {
            throw new System.NotImplementedException();
        }

        public void Info(string module, string message)
        {
            throw new System.NotImplementedException();
        }

        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isBridgeCache = false)
        {
            throw new System.NotImplementedException();
        }

        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false)
        {
            throw new System.NotImplementedException();
        }

        public void Initialize(LoggerNames loggerName, bool isBridgeCache = false)
        {
            throw new System.NotImplementedException();
        }

        public void Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache = false)
        {
            throw new System.NotImplementedException();
        }

        public void Initialize(string loggerName, string cacheName, bool isBridgeCache = false)
        {
            throw new System.NotImplementedException();
        }

        string ILogger.Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache, bool addConsoleAppender)
        {
            throw new System.NotImplementedException();
        }

        void ILogger.Initialize(LoggerNames loggerName, bool isBridgeCache, bool addConsoleAppender)
        {
            throw new System.NotImplementedException();
        }

        void ILogger.Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache, bool addConsoleAppender)
        {
            throw new System.NotImplementedException();
        }
        public string Initialize(System.Collections.IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            throw new System.NotImplementedException();
        }

        public void IntializeClientOtelLog(System.Collections.Hashtable otelMapping)
        {
            throw new System.NotImplementedException();
        }

        public void SetLevel(string levelName)
        {
            throw new System.NotImplementedException();
        }

        public void Warn(string message)
        {
            throw new System.NotImplementedException();
        }

        public void Warn(string module, string message)
        {
            throw new System.NotImplementedException();
        }
    }
}
