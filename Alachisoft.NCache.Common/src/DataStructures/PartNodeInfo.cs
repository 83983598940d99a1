/*
 * Describes a partition-of-replicas member that can be sorted, hashed and sent between nodes;
 * order, equality and hash all come from the address alone, so two records for one address with
 * different subgroups or roles count as one member.
 */
using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>A member of a partition-of-replicas cluster: its address, its subgroup and whether it coordinates the subgroup. Equal by address.</summary>
    public class PartNodeInfo : IComparable, ICompactSerializable
    {
        private Address _address;
        private string _subGroupId;
        private bool _isCoordinator;

        public PartNodeInfo(Address address, string subGroupId, bool isCoordinator)
        {
            _address = address;
            _subGroupId = subGroupId;
            _isCoordinator = isCoordinator;
        }

        public Address NodeAddress
        {
            get { return _address; }
            set { _address = value; }
        }

        public string SubGroup
        {
            get { return _subGroupId; }
            set { _subGroupId = value; }
        }

        public bool IsCoordinator
        {
            get { return _isCoordinator; }
            set { _isCoordinator = value; }
        }

        /// <summary>
        /// Sorts members in the address type's own order, whatever their subgroup or role.
        /// </summary>
        public int CompareTo(object obj)
        {
            return _address.CompareTo((obj as PartNodeInfo)?._address);
        }

        /// <summary>
        /// Reads in the order Serialize writes: address, subgroup, coordinator flag; changing one
        /// side alone breaks the other.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            _address = reader.ReadObject() as Address;
            _subGroupId = reader.ReadObject() as string;
            _isCoordinator = reader.ReadBoolean();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(_address);
            writer.WriteObject(_subGroupId);
            writer.Write(_isCoordinator);
        }

        public override bool Equals(object obj)
        {
            return obj is PartNodeInfo other && _address.Equals(other._address);
        }

        /// <summary>
        /// Hashing only the address keeps hashed sets and tables consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }

        /// <summary>
        /// A coordinator of subgroup g prints as its address then "(g, coordinator)"; other members
        /// as "(g)".
        /// </summary>
        public override string ToString()
        {
            return _address + " (" + _subGroupId + (_isCoordinator ? ", coordinator)" : ")");
        }
    }
}
