/*
 * Sends one day's collected hourly meter results as a single daily report.
 */
namespace Alachisoft.NCache.Hosting.Service.Metering.Usage
{
    public interface IUsageReporter
    {
        void SendDailyReport(DailyUsageReport report);
    }
}
