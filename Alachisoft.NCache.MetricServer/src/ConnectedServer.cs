/*
 * Plain record of three settable integer identifiers, without behaviour.
 */
namespace Alachisoft.NCache.MetricServer
{
    public class ConnectedServer
    {
        public int Id { get; set; }
        public int ClusterHealthId { get; set; }
        public int NodeId { get; set; }
    }
}
