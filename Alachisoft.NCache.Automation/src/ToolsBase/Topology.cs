/*
 * Two internal enums with explicit values counting from zero: Topology has four members and
 * TopologyCheck has three.
 */
namespace Alachisoft.NCache.Automation.ToolsBase
{
    internal enum Topology
    {
        LOCAL = 0,
        POR = 1,
        OTHER = 2,
        UNREGISTERED = 3
    }
    internal enum TopologyCheck
    {
        PoRMain = 0,
        PoRReplica = 1,
        Other = 2
    }
}
