// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: logger names, in the cache's order.
package Alachisoft.NCache.Common.Logger;

public enum LoggerNames {
    ClientLogs, BridgeLogs, ManagementLogs, MetricServer, PerfmonLogs, APILogs, Support, AutomationCommand
}
