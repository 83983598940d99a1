namespace Alachisoft.NCache.Common.Logger
{
    /// <summary>
    /// Names of the process-wide logs; each name becomes the prefix of its log file.
    /// </summary>
    public enum LoggerNames
    {
        ClientLogs,
        BridgeLogs,
        ManagementLogs,
        MetricServer,
        PerfmonLogs,
        APILogs,
        Support,
        AutomationCommand
    }
}
