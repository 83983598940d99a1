/*
 * Adapts Microsoft.Extensions.Logging to the common logger interface. The provider holds one
 * shared common logger and gives each category a new adapter that wraps it together with the
 * category name. The adapter maps each log level to the common logger's level check and write
 * method: Trace and Debug both go to Debug, and Critical goes to Fatal. Any other level is treated
 * as disabled. Scopes are ignored, and disposing the provider flushes the shared logger while
 * swallowing any exception.
 */
using System;
using Microsoft.Extensions.Logging;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.WebManager.Logging
{
    /// <summary>
    /// Bridges QuaroTix's ILogger<T> usage to NCache common ILogger.
    /// </summary>
    public class NCacheLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Shared by every adapter this provider creates, so flushing it on Dispose affects all of
        /// them.
        /// </summary>
        private readonly Alachisoft.NCache.Common.Logger.ILogger _ncacheLogger;

        public NCacheLoggerProvider(Alachisoft.NCache.Common.Logger.ILogger ncacheLogger)
        {
            _ncacheLogger = ncacheLogger;
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            // A fresh adapter is built on each call with no caching, so two calls with the same
            // category give distinct adapters that write through the same logger.
            return new NCacheLoggerAdapter(_ncacheLogger, categoryName);
        }

        public void Dispose()
        {
            try
            {
                // Flush errors are swallowed so that disposing the provider never throws.
                _ncacheLogger.Flush();
            }
            catch (Exception)
            {
                // best effort
            }
        }
    }

    internal class NCacheLoggerAdapter : Microsoft.Extensions.Logging.ILogger
    {
        private readonly Alachisoft.NCache.Common.Logger.ILogger _ncacheLogger;
        /// <summary>
        /// Passed as the first argument of every write, so the common logger receives the category
        /// with each message.
        /// </summary>
        private readonly string _categoryName;

        public NCacheLoggerAdapter(Alachisoft.NCache.Common.Logger.ILogger ncacheLogger, string categoryName)
        {
            _ncacheLogger = ncacheLogger;
            _categoryName = categoryName;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported; returning one shared no-op disposable lets callers keep
            // their using blocks with no allocation and no effect.
            return NullScope.Instance;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return _ncacheLogger.IsDebugEnabled;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return _ncacheLogger.IsInfoEnabled;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return _ncacheLogger.IsWarnEnabled;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return _ncacheLogger.IsErrorEnabled;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return _ncacheLogger.IsFatalEnabled;
                default:
                    // Covers LogLevel.None and any undefined value, so Log drops those messages.
                    return false;
            }
        }

        public void Log<TState>(
            Microsoft.Extensions.Logging.LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Checked first, so a disabled level never calls the formatter.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Without a formatter the state's ToString is used, and a null state gives a null
            // message.
            string message = formatter != null ? formatter(state, exception) : state?.ToString();
            // An empty or null message is still written when an exception is present; for example,
            // an empty message with an exception yields a newline followed by the exception text.
            if (string.IsNullOrEmpty(message) && exception == null)
            {
                return;
            }

            if (exception != null)
            {
                // The exception's ToString, which holds its type, message and stack trace, goes on
                // a new line after the message.
                message = $"{message}{Environment.NewLine}{exception}";
            }

            // No default branch is needed, because IsEnabled already returned false for every
            // other level and those calls returned early.
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    _ncacheLogger.Debug(_categoryName, message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    _ncacheLogger.Info(_categoryName, message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    _ncacheLogger.Warn(_categoryName, message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    _ncacheLogger.Error(_categoryName, message);
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    _ncacheLogger.Fatal(_categoryName, message);
                    break;
            }
        }

        private sealed class NullScope : IDisposable
        {
            /// <summary>
            /// A single shared instance is enough, because Dispose does nothing.
            /// </summary>
            public static readonly NullScope Instance = new NullScope();

            private NullScope()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
