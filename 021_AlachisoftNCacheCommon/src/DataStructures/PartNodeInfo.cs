using System;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>A member of a partition-of-replicas cluster: its address, its subgroup and whether it coordinates the subgroup. Equal by address.</summary>
    public class PartNodeInfo : IComparable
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

        public int CompareTo(object obj)
        {
            return _address.CompareTo((obj as PartNodeInfo)?._address);
        }

        public override bool Equals(object obj)
        {
            return obj is PartNodeInfo other && _address.Equals(other._address);
        }

        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }

        public override string ToString()
        {
            return _address + " (" + _subGroupId + (_isCoordinator ? ", coordinator)" : ")");
        }
    }
}
