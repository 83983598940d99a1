/*
 * Describes one module subgroup by name: its coordinator, the replica node that receives its
 * replicated operations, and a synchronized member list. CachingModuleReplicationManager keys
 * these by Name and compares addresses against Coordinator and ReplicaNode.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class ModuleSubCluster
    {
        private string _groupid;
        private Address _cordinator;
        private Address _replicaNode;
        /// <summary>
        /// Synchronized wrapper around a list with an initial capacity of 11.
        /// </summary>
        protected ArrayList _members = ArrayList.Synchronized(new ArrayList(11));

        ILogger _ncacheLog;
        private ILogger NCacheLog
        {
            get
            {
                return _ncacheLog;
            }
        }


        public ArrayList Members
        {
            get
            {
                return _members;
            }
        }
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="gpid">name of the subgroup.</param>
        /// <param name="logger"></param>
        public ModuleSubCluster(string gpid, ILogger logger)
        {
            _groupid = gpid;
            _ncacheLog = logger;
        }

        /// <summary>
        /// Leaves Name null until it is set.
        /// </summary>
        public ModuleSubCluster(ILogger logger)
        {
            _ncacheLog = logger;
        }

        /// <summary>
        /// gets or sets the name of the subgroup.
        /// </summary>
        public string Name
        {
            get { return _groupid; }
            set { _groupid = value; }
        }


        /// <summary>
        /// Calls CompareTo on the argument, so a null address throws NullReferenceException.
        /// </summary>
        public bool IsCoordinator(Address address)
        {
            if (address.CompareTo(Coordinator) == 0)
                return true;

            return false;
        }


        public Address Coordinator
        {
            get
            {
                return _cordinator;
            }
            set
            {
                _cordinator = value;
            }
        }

        /// <summary>
        /// CachingModuleReplicationManager reads this as its send target when this subgroup's
        /// coordinator is the local node.
        /// </summary>
        public Address ReplicaNode
        {
            get
            {
                return _replicaNode;
            }
            set
            {
                _replicaNode = value;
            }
        }
    }
}
