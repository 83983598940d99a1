/*
 * Carries one client's license usage snapshot through compact serialization. Serialize and
 * Deserialize handle the fields in one fixed order, which differs from the declaration order.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Licensing
{
    public class LicensingLog : ICompactSerializable
    {
        public string ClientId { get; set; }
        public string IpAddress { get; set; }
        public string Mac { get; set; }
        public int Cores { get; set; }
        public int ConsumedLicenses { get; set; }
        public int TotalLicenses { get; set; } 
        public DateTime Date { get; set; }
        public bool IsConnected { get; set; }

        public string Environment { get; set; }

        public string CacheId { get; set; }



        /// <summary>
        /// Must read in exactly the order Serialize writes. CacheId comes after the three integers
        /// and before Date, so moving a field on only one side misaligns every later value.
        /// </summary>
        public void Deserialize(CompactReader reader)
        {
            ClientId = reader.ReadString();
            IpAddress = reader.ReadString();
            Mac = reader.ReadString();
            Cores = reader.ReadInt32();
            ConsumedLicenses = reader.ReadInt32();
            TotalLicenses = reader.ReadInt32();
            CacheId= reader.ReadString();
            Date = reader.ReadDateTime();
            IsConnected = reader.ReadBoolean();
            Environment = reader.ReadString();
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(ClientId);
            writer.Write(IpAddress);
            writer.Write(Mac);
            writer.Write(Cores);
            writer.Write(ConsumedLicenses);
            writer.Write(TotalLicenses);
            writer.Write(CacheId);
            writer.Write(Date);
            writer.Write(IsConnected);
            writer.Write(Environment);
        }
    }
}
