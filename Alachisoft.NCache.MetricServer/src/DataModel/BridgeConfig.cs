// ReSharper disable CheckNamespace

namespace Alachisoft.NCache.MetricServer.DataModel
    // ReSharper restore CheckNamespace
{
    // ReSharper disable once InconsistentNaming
    public class BridgeConfig
    {
        public int Id { get; set; }

        public virtual Bridge Bridge { get; set; }

        public string Caches { set; get; }

        public string Nodes { set; get; }

    }
}
