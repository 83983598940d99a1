namespace Alachisoft.NCache.Common.Monitoring.MetricsServer.PublishingData
{
    /// <summary>
    /// The metric server's answer to a counter data publish: taken, or which metadata it needs
    /// first.
    /// </summary>
    public enum PublishCountersDataResult
    {
        Success,
        ResendClientId,
        ResendClientMetadata
    }
}
