/*
 * Serializable settings bag for the web manager. The port, monitor timings, domain users, event
 * log sources and default counters are stored as strings rather than as numbers or lists.
 */
using System;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>
    /// Holds the web manager application settings.
    /// </summary>
    [Serializable]
    public class WebManagerSettings
    {
        public string NCacheManagementPort { get; set; }
        public string MonitorDuration { get; set; }
        public string MonitorUpdateInterval { get; set; }
        public string DomainUsers { get; set; }
        public bool SecurityEnabled { get; set; }
        public int MonitorAPILoggingMaxEntries { get; set; }
        public int MonitorAPILoggingMaxDuration { get; set; }
        public string MonitorAPILoggingFilePath { get; set; }
        public bool MonitorAPILoggingFileEnabled { get; set; }
        public int EventLogsMaxEntries { get; set; }
        public string EventLogsSources { get; set; }
        public string DefaultStatisticsCounters { get; set; }
        public string PerfmonLogsPath { get; set; }

        public bool DisplayNodeNameEnabled { get; set; }
    }
}
