using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Progress of a persisted data migration job, and the data types an export found.
    /// </summary>
    [Serializable]
    public class ProgressBarResult : ICompactSerializable
    {
        public int Percentage { get; set; }

        public List<string> AllUserDataTypes { get; set; }

        public void Deserialize(CompactReader reader)
        {
            Percentage = reader.ReadInt32();
            AllUserDataTypes = reader.ReadObject() as List<string>;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(Percentage);
            writer.WriteObject(AllUserDataTypes);
        }
    }
}
