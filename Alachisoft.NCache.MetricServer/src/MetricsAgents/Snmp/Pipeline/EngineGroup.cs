namespace Alachisoft.NCache.MetricServer.MetricsAgents.Snmp.Pipeline
{
    /// <summary>
    /// Groups the engines of one process. It holds nothing of its own: v3 engine discovery, which
    /// would need it, is not served.
    /// </summary>
    public sealed class EngineGroup
    {
    }
}
