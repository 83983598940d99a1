using System;
using System.Diagnostics;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Traces the steps of client calls through the server while activity monitoring is on.</summary>
    public static class ServerMonitor
    {
        public static bool MonitorActivity { get; set; }

        public static void LogClientActivity(string method, string log)
        {
            if (MonitorActivity)
                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + Environment.CurrentManagedThreadId + "] " + method + ": " + log);
        }
    }
}
