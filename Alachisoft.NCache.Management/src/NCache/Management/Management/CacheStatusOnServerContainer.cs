/*
 * Sends the cache status enum as one Int32, which Deserialize casts back, so both ends must share
 * the same enum values.
 */
using System;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management.Management
{
    /// <summary>What a node answers when asked how it holds a cache.</summary>
    [Serializable]
    public class CacheStatusOnServerContainer : ICompactSerializable
    {
        public CacheStatusOnServer cacheStatus;

        public void Serialize(CompactWriter writer)
        {
            // Deserialize reads only this one Int32, so any field added must be written and read
            // in the same order.
            writer.Write((int)cacheStatus);
        }

        public void Deserialize(CompactReader reader)
        {
            cacheStatus = (CacheStatusOnServer)reader.ReadInt32();
        }
    }
}
