using System;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>
        /// Makes the cache's counter collector: the collectors combined, with the OpenTelemetry
        /// collector when the node's otel.ncconf enables it, which sends the counters to the
        /// configured metrics endpoint. The custom and performance-counter collectors wait on the
        /// monitoring layer. A collector that can't be made leaves the cache without it.
        /// </summary>
        private void InitializePerfCounters()
        {
            CombinedStatsCollector statsCollector = new CombinedStatsCollector();
            try
            {
                OpenTelemetryConfig otelConfig = OpenTelemetryConfigManager.Configuration;
                if (otelConfig.Enabled)
                    statsCollector.RegisterStatsCollector(new OpenTelemetryStatsCollector(Name, _context, otelConfig));
            }
            catch (Exception e)
            {
                _context.NCacheLog.Error("Cache.InitializePerfCounters", "OpenTelemetry counters are disabled for this cache: " + e);
            }

            statsCollector.NCacheLog = _context.NCacheLog;
            statsCollector.InitializePerfCounters(_configuration.InProc);
            _context.PerfStatsColl = statsCollector;
        }

        private void DisposePerfCounters()
        {
            StatisticCounter statsCollector = _context.PerfStatsColl;
            _context.PerfStatsColl = null;
            statsCollector?.Dispose();
        }
    }
}
