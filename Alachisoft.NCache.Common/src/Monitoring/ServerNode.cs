/*
 * Adds a replica flag to Node, so that a replica and its main server at one address are distinct
 * entries in equality, hashing and serialization.
 */
using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// A cache server of a cluster. A replica on the same address is a node of its own.
    /// </summary>
    [Serializable]
    public class ServerNode : Node
    {
        private bool _isReplica;

        public ServerNode()
        {
        }

        public ServerNode(string name, Address address) : base(name, address)
        {
        }

        public bool IsReplica
        {
            get { return _isReplica; }
            set { _isReplica = value; }
        }

        public override bool Equals(object obj)
        {
            // base.Equals has already checked that obj has this exact type, so the cast cannot
            // fail when it runs.
            return base.Equals(obj) && ((ServerNode)obj)._isReplica == _isReplica;
        }

        public override int GetHashCode()
        {
            // The flag hashes to 1 or 0, so with an address hash of 42 the main server gets 42 and
            // its replica gets 43.
            return base.GetHashCode() ^ _isReplica.GetHashCode();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            // The flag follows the base fields, so Deserialize reads the base fields first and
            // then the boolean.
            writer.Write(_isReplica);
        }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            _isReplica = reader.ReadBoolean();
        }
    }
}
