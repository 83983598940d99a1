/*
 * Carries a node's bound addresses in the compact form by writing the whole Hashtable as one
 * object and reading it back in place of Map.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Management
{
    /// <summary>The addresses a node binds its channels to, keyed by the channel (CacheServer.Channel).</summary>
    [Serializable]
    public class BindedIpMap : ICompactSerializable
    {
        /// <summary>
        /// Starts from an empty table, so Map is non-null until set or read otherwise.
        /// </summary>
        public BindedIpMap() : this(new Hashtable()) { }

        public BindedIpMap(Hashtable map)
        {
            Map = map;
        }

        public Hashtable Map { get; set; }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Map);
        }

        public void Deserialize(CompactReader reader)
        {
            Map = (Hashtable)reader.ReadObject();
        }
    }
}
