using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// One partition of a partition-of-replicas cluster: the member that holds the partition's data
    /// (its coordinator) and the members that keep a replica of it. The members are kept in the
    /// order they joined.
    /// </summary>
    internal class SubCluster
    {
        private readonly string _groupId;
        private readonly Address _localAddress;
        private readonly ArrayList _members = ArrayList.Synchronized(new ArrayList(11));
        private Address _coordinator;

        public SubCluster(string groupId, Address localAddress)
        {
            _groupId = groupId;
            _localAddress = localAddress;
        }

        public string Name
        {
            get { return _groupId; }
        }

        /// <summary>The member that holds the partition's data; null while only replicas are present.</summary>
        public Address Coordinator
        {
            get { return _coordinator; }
        }

        /// <summary>True on the member that holds the partition's data.</summary>
        public bool IsCoordinator
        {
            get { return _coordinator != null && _coordinator.Equals(_localAddress); }
        }

        public ArrayList Members
        {
            get { return _members; }
        }

        /// <summary>A copy of the members, for calls made on all of them.</summary>
        public ArrayList Servers
        {
            get
            {
                lock (_members.SyncRoot)
                    return new ArrayList(_members);
            }
        }

        /// <summary>Adds a member; one that is no replica becomes the coordinator.</summary>
        public void OnMemberJoined(Address address, bool isStartedAsMirror)
        {
            lock (_members.SyncRoot)
            {
                if (!_members.Contains(address))
                    _members.Add(address);
                if (!isStartedAsMirror)
                    _coordinator = address;
            }
        }

        /// <summary>Removes a member; returns true when none is left.</summary>
        public bool OnMemberLeft(Address address)
        {
            lock (_members.SyncRoot)
            {
                _members.Remove(address);
                if (address.Equals(_coordinator))
                    _coordinator = null;
                return _members.Count == 0;
            }
        }

        public override string ToString()
        {
            return _groupId + "(coordinator " + _coordinator + ", " + _members.Count + " members)";
        }
    }
}
