/*
 * Holds a snapshot of a cluster view: renderers, local address, last view id, whether this node
 * coordinates, and the member list. The constructor sets all five.
 */
using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class ClusterInfo
    {
        public Hashtable Renderers { get; set; }

        public Address LocalAddress { get; set; }

        public long LastViewID { get; set; }

        public bool IsCoordinator { get; set; }

        public ArrayList Members { get; set; }

        public ClusterInfo(Hashtable renderers,Address localAddress, long lastViewID, bool isCoordinator,ArrayList member)
        {
            Renderers = renderers;
            LocalAddress = localAddress;
            LastViewID = lastViewID;
            IsCoordinator = isCoordinator;
            Members = member;
        }
    }
}
