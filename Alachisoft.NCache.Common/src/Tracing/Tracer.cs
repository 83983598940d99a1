/*
 * Writes debug trace lines about a cache's bucket transfers to the process's Trace listeners,
 * tagging each line with its kind of log. Nothing is written unless IsDebugEnabled has been set.
 */
using System.Diagnostics;

namespace Alachisoft.NCache.Common.Tracing
{
    /// <summary>Debug traces of a cache's bucket transfers, written to the process's trace listeners while enabled.</summary>
    public static class Tracer
    {
        /// <summary>
        /// Starts false, so all four log methods write nothing until it is set.
        /// </summary>
        public static bool IsDebugEnabled { get; set; }

        public static void TransferLog(string module, string message, string cacheName)
        {
            Write("transfer", module, message, cacheName);
        }

        public static void CorresponderTransferLog(string module, string message, string cacheName)
        {
            Write("corresponder transfer", module, message, cacheName);
        }

        public static void LoggedOperations(string module, string message, string cacheName)
        {
            Write("logged operations", module, message, cacheName);
        }

        public static void BucketDataStatistics(string module, string message, string cacheName)
        {
            Write("bucket data", module, message, cacheName);
        }

        private static void Write(string kind, string module, string message, string cacheName)
        {
            // For example, TransferLog("StateTxfr", "bucket 5 done", "demo") writes "demo transfer
            // StateTxfr: bucket 5 done".
            if (IsDebugEnabled) Trace.WriteLine(cacheName + " " + kind + " " + module + ": " + message);
        }
    }
}
