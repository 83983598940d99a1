namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Publishes a component's counter data to the metric server; statistics collectors hold the one they report to.</summary>
    public class MetricsPublisher
    {
    }
}
