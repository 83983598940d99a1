using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Hosting.Service.Metering.Usage
{
    /// <summary>Placeholder for the HTTP usage reporter.</summary>
    public sealed class HttpUsageReporter : IUsageReporter
    {
        public void SendDailyReport(DailyUsageReport report) =>
            throw new NotImplementedException("POST the DailyUsageReport (JSON) to the licensing endpoint.");
    }

    /// <summary>One calendar day of hourly usage reports.</summary>
    public class DailyUsageReport
    {
        public string? MachineInfo { get; set; }
        public DateTime DayUtc { get; set; }
        public List<MeterResult> Hours { get; set; }
    }
}
