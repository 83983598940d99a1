using System;
using System.Collections.Generic;

namespace Alachisoft.NCMonitor.Components.Model.StatsLogging
{
    /// <summary>
    /// Statistics sink with a start, log, stop lifecycle; Dispose comes from IDisposable, so
    /// callers can release it with using.
    /// </summary>
    internal interface IStatsLogger : IDisposable
    {
        /// <summary>
        /// Sets the cache and counters to log, and whether they are a server's or a client's
        /// </summary>
        void Initialize(string cacheId, List<CounterInfo> logInfo, View.Widget.ReportViewWidgetFormBase reportWidget);

        /// <summary>
        /// Start logging
        /// </summary>
        void Start();

        /// <summary>
        /// Check if logging is started
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Log statistics 
        /// </summary>
        void LogStats(DateTime logTime, Dictionary<string, double> Value, string nodeName);

        /// <summary>
        /// Stop logging
        /// </summary>
        void Stop();
    }
}
