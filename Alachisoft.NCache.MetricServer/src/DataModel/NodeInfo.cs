/*
 * Plain record describing a node: address, name, NodeAt value, client port, and whether it is a
 * replica or an in-process instance.
 */
namespace Alachisoft.NCache.MetricServer.DataModel
{
    public class NodeInfo
    {
        public int Id { get; set; }
        public bool IsReplica { get; set; }
        public int ClientPort { get; set; }
        public string NodeAt { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public bool IsInProcInstance { get; set; }
        
    }
}
