/*
 * Writes log lines to one file at a time. Each Initialize overload builds a file name from the
 * logger name, cache and role, and Open disposes any previous writer and starts a new time-stamped
 * file. Level methods check the flags SetLevels derives from cache settings and pass on to Log,
 * which prefixes the time and level. Write serializes all output under one lock, flushes after
 * every line and echoes to the console when asked. The API-log methods reuse the same writer for
 * CSV rows.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;

namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// File logger. Each initialized logger appends to its own file in the install folder's
    /// log-files directory (or the folder given for API logs), one line per entry.
    /// </summary>
    public class NCacheLogger : ILogger
    {
        /// <summary>
        /// Guards _writer, _console and LogFilePath together, so no line goes to a writer that Open
        /// or Close is disposing.
        /// </summary>
        private readonly object _sync = new object();
        private StreamWriter _writer;
        private TextWriter _console;

        /// <summary>
        /// Defaults that hold until SetLevels runs: errors, warnings and notices are written, debug
        /// is not.
        /// </summary>
        private bool _error = true;
        private bool _warn = true;
        private bool _info = true;
        private bool _debug;

        public bool IsInfoEnabled => _info;
        public bool IsErrorEnabled => _error;
        public bool IsWarnEnabled => _warn;
        public bool IsDebugEnabled => _debug;
        /// <summary>
        /// Fatal has no flag of its own and follows the error level.
        /// </summary>
        public bool IsFatalEnabled => _error;

        
        /// <summary>
        /// Full path of the file opened last; the properties overload of Initialize returns only
        /// its file name.
        /// </summary>
        private string LogFilePath;

        private static string LogDirectory => Path.Combine(AppUtil.InstallDir, "log-files");

        public void Initialize(LoggerNames loggerName, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            Open(LogDirectory, loggerName.ToString(), addConsoleAppender);
        }

        public void Initialize(LoggerNames loggerNameEnum, string cacheName, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            // Example: APILogs with cache "demo" gives APILogs_demo_<stamp>.txt; a null or empty
            // cache name gives APILogs_<stamp>.txt.
            string name = string.IsNullOrEmpty(cacheName) ? loggerNameEnum.ToString() : loggerNameEnum + "_" + cacheName;
            Open(LogDirectory, name, addConsoleAppender);
        }

        /// <summary>
        /// Cache log: the properties are the cache's "log" settings (enabled, trace-errors,
        /// trace-warnings, trace-notices, trace-debug, log-path). Returns the log file name.
        /// </summary>
        public string Initialize(IDictionary properties, string partitionID, string cacheName, bool isStartedAsMirror, bool inproc, bool isBridgeCache = false, bool addConsoleAppender = false)
        {
            if (properties != null)
                SetLevels(properties);

            // A log-path setting that is missing, not a string or blank falls back to the
            // install's log-files folder; otherwise it is trimmed before use.
            string directory = properties != null && properties["log-path"] is string logPath && logPath.Trim().Length > 0
                ? logPath.Trim()
                : LogDirectory;

            // Name parts are the cache, then the partition, mirror and bridge suffixes: cache
            // "demo", partition "p1", started as a mirror gives demo_p1_mirror_<stamp>.txt. A null
            // cache name starts the name empty.
            string name = cacheName ?? string.Empty;
            if (!string.IsNullOrEmpty(partitionID)) name += "_" + partitionID;
            if (isStartedAsMirror) name += "_mirror";
            if (isBridgeCache) name += "_bridge";

            Open(directory, name, addConsoleAppender);
            return Path.GetFileName(LogFilePath);
        }

        /// <summary>The levels written from now on, from the cache's "log" settings (enabled, trace-errors, trace-warnings, trace-notices, trace-debug).</summary>
        public void SetLevels(IDictionary properties)
        {
            // enabled=false turns all four levels off; a flag that is missing or unparsable keeps
            // its default.
            bool enabled = ReadFlag(properties, "enabled", true);
            _error = enabled && ReadFlag(properties, "trace-errors", true);
            // Warnings default to what the error setting came to, so trace-errors=false alone also
            // silences warnings unless trace-warnings is given.
            _warn = enabled && ReadFlag(properties, "trace-warnings", _error);
            _info = enabled && ReadFlag(properties, "trace-notices", false);
            _debug = enabled && ReadFlag(properties, "trace-debug", false);
        }

        /// <summary>API call log: one CSV file per session in the given folder.</summary>
        public void InitializeAPILogging(LoggerNames loggerName, string cacheName, string filePath)
        {
            // A blank or whitespace path falls back to the log-files folder. The header row is
            // written as soon as the file opens, before any APIlInfo row.
            string directory = string.IsNullOrWhiteSpace(filePath) ? LogDirectory : filePath;
            Open(directory, loggerName + "_" + cacheName, false, ".csv");
            Write("TimeStamp,ServerNode,ClientNode,ClientID,ExecutionTime,Method,Parameters,Exception");
        }

        public void APIlInfo(string timeStamp, string serverNode, string clientNode, string clientId, string executionTime, string method, string parameters, string exception)
        {
            // Each field goes through Csv, so commas, quotes or line breaks in parameters or
            // exception text don't split the row.
            Write(string.Join(",", Csv(timeStamp), Csv(serverNode), Csv(clientNode), Csv(clientId), Csv(executionTime), Csv(method), Csv(parameters), Csv(exception)));
        }

        public void FlushAPILogs()
        {
            Flush();
        }

        public void Error(string message) => Error(null, message);
        public void Error(string module, string message) { if (_error) Log("ERROR", module, message); }
        public void Fatal(string message) => Fatal(null, message);
        public void Fatal(string module, string message) { if (_error) Log("FATAL", module, message); }
        public void CriticalInfo(string message) => CriticalInfo(null, message);
        /// <summary>
        /// Written whatever the level flags say, so it appears even when the settings set
        /// enabled=false.
        /// </summary>
        public void CriticalInfo(string module, string message) => Log("CRIT", module, message);
        public void Info(string message) => Info(null, message);
        public void Info(string module, string message) { if (_info) Log("INFO", module, message); }
        public void Warn(string message) => Warn(null, message);
        public void Warn(string module, string message) { if (_warn) Log("WARN", module, message); }
        public void Debug(string message) => Debug(null, message);
        public void Debug(string module, string message) { if (_debug) Log("DEBUG", module, message); }

        public void Flush()
        {
            lock (_sync)
            {
                _writer?.Flush();
            }
        }

        /// <summary>
        /// After Close, Write finds no writer and drops every line until Open runs again.
        /// </summary>
        public void Close()
        {
            lock (_sync)
            {
                _writer?.Dispose();
                _writer = null;
                _console = null;
            }
        }

        private void Open(string directory, string name, bool addConsole, string extension = ".txt")
        {
            // Creates the folder and any missing parents; does nothing if it already exists.
            Directory.CreateDirectory(directory);
            // Second-resolution stamp in the form yyyy-MM-dd_HH-mm-ss; invariant culture keeps its
            // digits and separators the same on any machine. Two opens of the same name within one
            // second resolve to the same path.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string path = Path.Combine(directory, name + "_" + stamp + extension);

            lock (_sync)
            {
                _writer?.Dispose();
                // Append keeps any existing content of that path, and FileShare.ReadWrite lets
                // other handles read or write the file while it is open.
                _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
                _console = addConsole ? Console.Out : null;
                LogFilePath = path;
            }
        }

        private void Log(string level, string module, string message)
        {
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            // Tab-separated: time, level, optional module, message.
            Write(string.IsNullOrEmpty(module)
                ? $"{time}\t{level}\t{message}"
                : $"{time}\t{level}\t{module}\t{message}");
        }

        private void Write(string line)
        {
            lock (_sync)
            {
                // Lines logged before any Initialize or after Close are dropped.
                if (_writer == null) return;
                _writer.WriteLine(line);
                // Flushing every line keeps the file current if the process ends abruptly, at the
                // cost of one write per entry.
                _writer.Flush();
                _console?.WriteLine(line);
            }
        }

        private static bool ReadFlag(IDictionary properties, string key, bool defaultValue)
        {
            // Accepts a real bool or any value whose text bool.TryParse reads, such as "True" or
            // "false". Anything else, including a missing key, yields the default.
            object value = properties.Contains(key) ? properties[key] : null;
            if (value is bool b) return b;
            return value != null && bool.TryParse(value.ToString(), out bool parsed) ? parsed : defaultValue;
        }

        private static string Csv(string value)
        {
            value ??= string.Empty;
            // Quotes a field only when it holds a comma, quote or line break, and doubles any
            // inner quotes: a"b,c becomes "a""b,c".
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
