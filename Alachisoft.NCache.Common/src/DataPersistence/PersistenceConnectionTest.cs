/*
 * Carries a connection string through compact serialization as a single object; null round-trips
 * as null, and a non-string object read back becomes null.
 */
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.DataPersistence
{
    [Serializable]
    public class PersistenceConnectionTest : ICompactSerializable
    {
        public string ConnectionString { get; set; }

        public void Deserialize(CompactReader reader)
        {
            ConnectionString = reader.ReadObject() as string;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(ConnectionString);
        }
    }
}
