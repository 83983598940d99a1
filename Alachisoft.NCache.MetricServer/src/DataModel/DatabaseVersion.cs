// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    /// <summary>
    /// Schema version and the version it was updated from.
    /// </summary>
    public class DatabaseVersion
    {
        public int Id { get; set; }

        public string Version { get; set; }

        public string UpdatedFrom { set; get; }
    }
}
