/*
 * Numbered kinds of metric source, stored on each metric session.
 */
namespace Alachisoft.NCache.MetricServer
{
    public enum MetricPublisher
    {
        NCache = 0,
        Client = 1,
        Bridge = 2,
        BridgedCache = 3,
        NCachePersistence = 4,
        NCacheLucene = 5
    }
}
