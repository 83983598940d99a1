/*
 * Compact-serializable record pairing a node's Address with its DistributionInfo and a mirror
 * flag, as collected and compared by the distribution map sync task.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.DataStructures;
using Runtime = Alachisoft.NCache.Runtime.Serialization;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class ServerDistributionInfo : ICompactSerializable
    {
        public Address Address { get; set; }

        public DistributionInfo DistributionInfo { get; set; }

        public bool IsMirror { get; set; }

        #region ICompactSerializable Members

        /// <summary>
        /// Reads in exactly the order Serialize writes: address, distribution info, flag. Any
        /// change must be made to both methods.
        /// </summary>
        public void Deserialize(Runtime.Serialization.IO.CompactReader reader)
        {
            Address = reader.ReadObject() as Address;
            DistributionInfo = reader.ReadObject() as DistributionInfo;
            IsMirror = reader.ReadBoolean();
        }

        public void Serialize(Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(Address);
            writer.WriteObject(DistributionInfo);
            writer.Write(IsMirror);
        }

        #endregion
    }
}
