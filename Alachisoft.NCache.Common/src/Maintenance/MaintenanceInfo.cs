using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Maintenance
{
    /// <summary>The member of a clustered cache that was taken out of service for maintenance.</summary>
    public class MaintenanceInfo : ICompactSerializable
    {
        public Address Address { get; set; }

        public void Deserialize(CompactReader reader)
        {
            Address = reader.ReadObject() as Address;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Address);
        }
    }
}
