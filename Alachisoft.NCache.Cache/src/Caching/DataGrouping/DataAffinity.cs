using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataGrouping
{
    /// <summary>The data groups a member keeps; strict when items of those groups go to no other member.</summary>
    public class DataAffinity : ICompactSerializable
    {
        public ArrayList Groups { get; set; }

        public bool Strict { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Groups);
            writer.Write(Strict);
        }

        public void Deserialize(CompactReader reader)
        {
            Groups = reader.ReadObject() as ArrayList;
            Strict = reader.ReadBoolean();
        }
    }
}
