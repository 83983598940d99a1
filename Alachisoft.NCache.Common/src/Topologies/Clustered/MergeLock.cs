/*
 * Identifies a merge attempt by a random GUID string made at construction. Equality, the hash and
 * ToString all use only that string, so copies sent across the cluster compare equal to the
 * original.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public class MergeLock : ICompactSerializable
    {
        private string _mergeLockId;
        public MergeLock()
        {
            _mergeLockId = Guid.NewGuid().ToString();
        }

        public override bool Equals(object obj)
        {
            if(obj is MergeLock && (((MergeLock)obj)._mergeLockId.Equals(_mergeLockId)))
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return _mergeLockId.GetHashCode();
        }

        public override string ToString()
        {
            return this._mergeLockId;
        }

        public void Deserialize(CompactReader reader)
        {
            // Overwrites the GUID made by the constructor with the one that was sent.
            this._mergeLockId = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(this._mergeLockId);
        }
    }
}
