// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    /// <summary>
    /// Version of a publisher, shared by sessions and counters.
    /// </summary>
    public class PublisherVersion
    {
        public int Id { get; set; }
        public string Version { get; set; }
    }
}
