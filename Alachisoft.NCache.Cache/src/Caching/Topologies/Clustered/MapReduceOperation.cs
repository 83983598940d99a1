namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a clustered cache tells the map-reduce tasks running on its member.</summary>
    internal enum MapReduceOpCodes
    {
        OnMemberJoined,
        OnMemberLeft
    }

    internal class MapReduceOperation
    {
        public MapReduceOpCodes OpCode { get; set; }
    }
}
