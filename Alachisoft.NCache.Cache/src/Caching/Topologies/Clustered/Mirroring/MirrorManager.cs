using System.Collections.Generic;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Mirroring;

namespace Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring
{
    /// <summary>
    /// The mirror ring of a partition-of-replicas cluster: servers in the order they joined, each
    /// hosting the replica of the server before it. A server's node group is its own id; its mirror
    /// group is the id of the server before it (itself when alone).
    /// </summary>
    public class MirrorManager
    {
        private readonly ILogger _ncacheLog;
        private List<string> _nodes = new List<string>();
        private List<string> _oldNodes;

        public MirrorManager(ILogger ncacheLog)
        {
            _ncacheLog = ncacheLog;
        }

        public CacheNode[] CacheNodes
        {
            get
            {
                lock (this) return _nodes.ConvertAll(id => new CacheNode(id)).ToArray();
            }
        }

        /// <summary>The servers' ids in the configured order, where each replica keeps the server before its own: a server joins the ring at its place in it.</summary>
        public List<string> ConfiguredOrder { get; set; }

        public void AddNode(string nodeId)
        {
            lock (this)
            {
                if (_nodes.Contains(nodeId)) return;
                int order = ConfiguredOrder == null ? -1 : ConfiguredOrder.IndexOf(nodeId);
                int at = order < 0 ? -1 : _nodes.FindIndex(node => ConfiguredOrder.IndexOf(node) > order);
                _nodes.Insert(at < 0 ? _nodes.Count : at, nodeId);
            }
        }

        public void RemoveNode(string nodeId)
        {
            lock (this) _nodes.Remove(nodeId);
        }

        /// <summary>Replaces the ring with the one another server sent.</summary>
        public void Update(CacheNode[] nodes)
        {
            lock (this)
            {
                _nodes = new List<string>();
                foreach (CacheNode node in nodes)
                    if (!_nodes.Contains(node.NodeId)) _nodes.Add(node.NodeId);
            }
        }

        /// <summary>Null for a server that is not in the ring.</summary>
        public GroupInfo GetGroupInfo(string nodeId)
        {
            lock (this)
            {
                int index = _nodes.IndexOf(nodeId);
                if (index < 0) return null;
                return new GroupInfo(_nodes[index], _nodes[(index + _nodes.Count - 1) % _nodes.Count]);
            }
        }

        /// <summary>True when <paramref name="nodeId"/> hosts the replica of <paramref name="ofNodeId"/>.</summary>
        public bool IsReplicaNode(string nodeId, string ofNodeId)
        {
            GroupInfo node = GetGroupInfo(nodeId);
            GroupInfo of = GetGroupInfo(ofNodeId);
            return node != null && of != null && node.MirrorGroup == of.NodeGroup;
        }

        /// <summary>True when <paramref name="nodeId"/> comes right before <paramref name="ofNodeId"/> in the ring.</summary>
        public bool IsPreviousNode(string nodeId, string ofNodeId)
        {
            GroupInfo of = GetGroupInfo(ofNodeId);
            return of != null && of.MirrorGroup == nodeId;
        }

        /// <summary>Keeps the ring as it is now, so that a server back from maintenance takes its old place.</summary>
        public void PreserveOldState()
        {
            lock (this) _oldNodes = new List<string>(_nodes);
        }

        public void RevertOldState()
        {
            lock (this)
            {
                if (_oldNodes == null) return;
                _nodes = new List<string>(_oldNodes);
                if (_ncacheLog != null) _ncacheLog.Info("MirrorManager.RevertOldState", string.Join(", ", _nodes));
            }
        }

        public void ResetOldState()
        {
            lock (this) _oldNodes = null;
        }
    }
}
