/*
 * Describes a monitored machine by name and Address. Equality and hashing use the address alone,
 * and compact serialization writes the address and then the name; ServerNode extends both the
 * equality and the serialized fields.
 */
using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// A machine the monitor shows: its address and a display name. Two nodes are equal when their
    /// addresses are, so a node polled again matches the one already listed.
    /// </summary>
    [Serializable]
    public class Node : ICompactSerializable
    {
        private Address _address;
        private string _name;

        public Node()
        {
        }

        public Node(string name, Address address)
        {
            _name = name;
            _address = address;
        }

        public Address Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public override bool Equals(object obj)
        {
            Node other = obj as Node;
            // The exact-type check keeps a Node from equaling a ServerNode at the same address.
            // The static Equals also counts two null addresses as equal.
            return other != null && other.GetType() == GetType() && Equals(_address, other._address);
        }

        public override int GetHashCode()
        {
            // A null address hashes to 0, in line with Equals treating two null addresses as
            // equal.
            return _address != null ? _address.GetHashCode() : 0;
        }

        public override string ToString()
        {
            // Falls back to the address text when no name is set, and returns null when both are
            // null.
            return _name ?? _address?.ToString();
        }

        public virtual void Serialize(CompactWriter writer)
        {
            // Deserialize reads in this same order, the address object and then the name string.
            // Subclasses append their fields after these two.
            writer.WriteObject(_address);
            writer.Write(_name);
        }

        public virtual void Deserialize(CompactReader reader)
        {
            _address = (Address)reader.ReadObject();
            _name = reader.ReadString();
        }
    }
}
