using System;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>States of a bucket: waiting for its data, receiving it, or serving it.</summary>
    public static class BucketStatus
    {
        public const byte NeedTransfer = 1;
        public const byte UnderStateTxfr = 2;
        public const byte Functional = 4;
    }

    /// <summary>
    /// One bucket of the distribution map. <see cref="TempAddress"/> is the node that holds (or is to
    /// hold) the bucket; while the bucket waits for its data, <see cref="PermanentAddress"/> is the
    /// node the data comes from. A functional bucket has both addresses equal. Buckets are equal by id.
    /// </summary>
    public class HashMapBucket : ICloneable, ICompactSerializable
    {
        private int _bucketId;
        private Address _permanentAddress;
        private Address _tempAddress;
        private Latch _stateTxfrLatch = new Latch(BucketStatus.Functional);

        public HashMapBucket(Address address, int id)
        {
            _tempAddress = _permanentAddress = address;
            _bucketId = id;
        }

        public HashMapBucket(Address address, int id, byte status) : this(address, id)
        {
            Status = status;
        }

        public int BucketId => _bucketId;

        public Address PermanentAddress
        {
            get { return _permanentAddress; }
            set { _permanentAddress = value; }
        }

        public Address TempAddress
        {
            get { return _tempAddress; }
            set { _tempAddress = value; }
        }

        public byte Status
        {
            get { return _stateTxfrLatch.Status.Data; }
            set { _stateTxfrLatch.SetStatusBit(value, (byte)~value); }
        }

        /// <summary>Waiters on a key of this bucket block on this latch while the bucket changes hands.</summary>
        public Latch StateTxfrLatch => _stateTxfrLatch;

        public object Clone()
        {
            HashMapBucket clone = new HashMapBucket(_permanentAddress, _bucketId, Status);
            clone._tempAddress = _tempAddress;
            return clone;
        }

        public void Deserialize(CompactReader reader)
        {
            _bucketId = reader.ReadInt32();
            _permanentAddress = reader.ReadObject() as Address;
            _tempAddress = reader.ReadObject() as Address;
            _stateTxfrLatch = new Latch(reader.ReadByte());
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(_bucketId);
            writer.WriteObject(_permanentAddress);
            writer.WriteObject(_tempAddress);
            writer.Write(Status);
        }

        public override bool Equals(object obj)
        {
            return obj is HashMapBucket other && other._bucketId == _bucketId;
        }

        public override int GetHashCode()
        {
            return _bucketId;
        }

        public override string ToString()
        {
            string status = Status == BucketStatus.Functional ? "functional" : Status == BucketStatus.UnderStateTxfr ? "understatetxfr" : "needtransfer";
            return "Bucket[" + _bucketId + " ; " + status + " ; " + _permanentAddress + " ; " + _tempAddress + " ]";
        }
    }
}
