using System.Diagnostics;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Error log of the bridge's conversions, written to the service's event log.
    /// </summary>
    internal static class NCacheLog
    {
        public static void Error(string module, string method, string message)
        {
            AppUtil.LogEvent(module + " " + method + ": " + message, EventLogEntryType.Error);
        }
    }
}
