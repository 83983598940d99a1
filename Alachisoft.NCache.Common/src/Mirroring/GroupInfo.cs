namespace Alachisoft.NCache.Common.Mirroring
{
    /// <summary>The subgroup a server coordinates (<see cref="NodeGroup"/>) and the one whose replica it hosts (<see cref="MirrorGroup"/>).</summary>
    public class GroupInfo
    {
        public GroupInfo(string nodeGroup, string mirrorGroup)
        {
            NodeGroup = nodeGroup;
            MirrorGroup = mirrorGroup;
        }

        public string NodeGroup { get; }

        public string MirrorGroup { get; }
    }
}
