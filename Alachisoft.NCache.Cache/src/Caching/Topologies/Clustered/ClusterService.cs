using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups;
using Alachisoft.NGroups.Util;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a clustered cache answers: the calls of other members, and members that join or leave.</summary>
    internal interface IClusterParticipant
    {
        object HandleClusterMessage(Address src, Function func);

        bool OnMemberJoined(Address address, NodeIdentity identity);

        bool OnMemberLeft(Address address, NodeIdentity identity);
    }

    /// <summary>
    /// The cluster of a clustered cache: its members, joined over TCP from the cache's configured
    /// servers, and the calls the cache makes on one, several or all of them. Messages go out in
    /// the order they are sent, whatever their priority.
    /// </summary>
    internal partial class ClusterService : IRequestHandler
    {
        private readonly IClusterParticipant _participant;
        private readonly TcpChannel _channel;
        private long _lastViewId;
        private readonly Hashtable _identities = Hashtable.Synchronized(new Hashtable());

        public ClusterService(string cacheName, Address localAddress, IEnumerable<Address> servers, NodeIdentity identity, IClusterParticipant participant, long timeout)
        {
            _participant = participant;
            Timeout = timeout;
            _channel = new TcpChannel(cacheName, localAddress, servers, this, identity);
            _identities[localAddress] = identity;
            _channel.FrameSent = _statsCollector.OnFrameSent;
            _channel.FrameReceived = _statsCollector.OnFrameReceived;
            _channel.MemberJoined += (member, peerIdentity) =>
            {
                _identities[member] = peerIdentity;
                System.Threading.Interlocked.Increment(ref _lastViewId);
                lock (MembershipMutex) _participant.OnMemberJoined(member, peerIdentity as NodeIdentity);
                ViewChanged?.Invoke(member, peerIdentity as NodeIdentity, true);
            };
            _channel.MemberLeft += (member, peerIdentity) =>
            {
                _identities.Remove(member);
                System.Threading.Interlocked.Increment(ref _lastViewId);
                // The coordinator makes the maps without the member while the cache still knows it.
                try
                {
                    ViewChanged?.Invoke(member, peerIdentity as NodeIdentity, false);
                    lock (MembershipMutex) _participant.OnMemberLeft(member, peerIdentity as NodeIdentity);
                }
                catch (Exception e)
                {
                    // Reported on the thread of the connection that closed: an error is logged there, not thrown (it would end the process).
                    (_participant as CacheBase)?.NCacheLog?.Error("ClusterService.MemberLeft", e.ToString());
                }
            };
        }

        /// <summary>Milliseconds a call waits for its replies.</summary>
        public long Timeout { get; set; }

        public Address LocalAddress => _channel.LocalAddress;

        /// <summary>Answers the calls of processes outside the cluster (the cluster-split managers of other splits).</summary>
        public IRequestHandler ProbeHandler
        {
            get { return _channel.ProbeHandler; }
            set { _channel.ProbeHandler = value; }
        }

        /// <summary>Counts the views this member has seen.</summary>
        public long LastViewID => System.Threading.Interlocked.Read(ref _lastViewId);

        public ArrayList Members => new ArrayList(_channel.Members);

        public ArrayList Servers => Members;

        /// <summary>The first member, in address order, that holds data (a replica never coordinates); the channel's first while no member is known as one.</summary>
        public Address Coordinator
        {
            get
            {
                foreach (Address member in _channel.Members)
                    if (!(_identities[member] is NodeIdentity identity && identity.IsStartedAsMirror)) return member;
                return _channel.Coordinator;
            }
        }

        public bool IsCoordinator => LocalAddress.Equals(Coordinator);

        /// <summary>Each member's address mapped to the address its clients connect to.</summary>
        public Hashtable Renderers
        {
            get
            {
                Hashtable renderers = new Hashtable();
                lock (_identities.SyncRoot)
                {
                    foreach (DictionaryEntry entry in _identities)
                    {
                        NodeIdentity identity = entry.Value as NodeIdentity;
                        if (identity?.RendererAddress != null)
                            renderers[entry.Key] = new Address(identity.RendererAddress, identity.RendererPort);
                    }
                }
                return renderers;
            }
        }

        /// <summary>The members that hold their subgroup's data, not a replica of it.</summary>
        public ArrayList SubCoordinators
        {
            get
            {
                ArrayList coordinators = new ArrayList();
                lock (_identities.SyncRoot)
                {
                    foreach (DictionaryEntry entry in _identities)
                    {
                        if (entry.Value is NodeIdentity identity && !identity.IsStartedAsMirror)
                            coordinators.Add(entry.Key);
                    }
                }
                return coordinators;
            }
        }

        public void Join()
        {
            _channel.Connect();
        }

        public void Leave()
        {
            _channel.Disconnect();
        }

        public object HandleRequest(Address src, object request)
        {
            if (!LocalAddress.Equals(src)) _statsCollector.IncrementClusterOps();
            return _participant.HandleClusterMessage(src, (Function)request);
        }

        public object SendMessage(Address dest, Function func, byte mode, bool isSeqRequired, Priority priority)
        {
            _statsCollector.IncrementClusterOps();
            return _channel.SendMessage(dest, func, Timeout);
        }

        public object SendMessage(Address dest, Function func, byte mode, Priority priority)
        {
            return SendMessage(dest, func, mode, false, priority);
        }

        public RspList Multicast(ArrayList dests, Function func, byte mode, bool isSeqRequired)
        {
            return Multicast(dests, func, mode, isSeqRequired, Timeout);
        }

        public RspList Multicast(ArrayList dests, Function func, byte mode, bool isSeqRequired, long timeout)
        {
            _statsCollector.IncrementClusterOps();
            return _channel.Multicast(dests, func, mode, timeout);
        }

        /// <summary>Calls every member, the caller too unless the function excludes it.</summary>
        public RspList Broadcast(Function func, byte mode, bool isSeqRequired, Priority priority)
        {
            ArrayList dests = Members;
            if (func.ExcludeSelf) dests.Remove(LocalAddress);
            _statsCollector.IncrementClusterOps();
            return _channel.Multicast(dests, func, mode, Timeout);
        }
    }
}
