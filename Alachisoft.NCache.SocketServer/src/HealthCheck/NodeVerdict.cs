namespace Alachisoft.NCache.SocketServer.HealthCheck
{
    /// <summary>Whether the node may take client traffic, judged from the monitor's last report.</summary>
    public static class NodeVerdict
    {
        /// <summary>A report older than this many intervals no longer speaks for the node.</summary>
        private const int StaleAfterIntervals = 3;

        public static bool IsReady(HealthMonitor monitor, HealthCheckReport report, bool requireCacheHost, out string reason)
        {
            reason = null;
            if (!report.Healthy)
            {
                reason = report.Error ?? "the node is unhealthy";
                return false;
            }
            long staleAfterMs = (long)monitor.Interval.TotalMilliseconds * StaleAfterIntervals;
            if (report.AgeMs > staleAfterMs)
            {
                reason = "the last health verification is " + report.AgeMs + " ms old";
                return false;
            }
            if (requireCacheHost && report.CacheHosts.Count == 0)
            {
                reason = "no cache host is running on this node";
                return false;
            }
            return true;
        }
    }
}
