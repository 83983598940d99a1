using System;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.CacheLoader
{
    /// <summary>
    /// What the loader service reports of a cache's loader task: whether it has finished, its
    /// status and the context the user's loader returned.
    /// </summary>
    [Serializable]
    public class LoaderStatusInfo : ICompactSerializable
    {
        public bool IsCompleted { get; set; }
        public LoaderStatus LoaderStatus { get; set; }
        public object UserContext { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.Write(IsCompleted);
            writer.WriteObject(LoaderStatus);
            writer.WriteObject(UserContext);
        }

        public void Deserialize(CompactReader reader)
        {
            IsCompleted = reader.ReadBoolean();
            LoaderStatus = (LoaderStatus)reader.ReadObject();
            UserContext = reader.ReadObject();
        }
    }
}
