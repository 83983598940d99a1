/*
 * Forwards info and warning messages, each tagged with a module name, to the ILogger given at
 * construction, and reports whether that logger has info enabled.
 */
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Trace calls of the statistics collectors, written to a log.</summary>
    public class NewTrace
    {
        private readonly ILogger _log;

        public NewTrace(ILogger log)
        {
            _log = log;
        }

        public bool isInfoEnabled
        {
            // Read from the logger on each call, not cached.
            get { return _log.IsInfoEnabled; }
        }

        public void info(string module, string message)
        {
            _log.Info(module, message);
        }

        public void warn(string module, string message)
        {
            _log.Warn(module, message);
        }
    }
}
