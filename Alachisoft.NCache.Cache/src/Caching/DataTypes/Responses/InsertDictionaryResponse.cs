/*
 * Adds a string key list to InsertCollectionResponse, so the serialized stream holds the base
 * fields, then OldValues, then keys. Deserialize must read in exactly the order Serialize writes.
 */
using System.Collections;
using System.Collections.Generic;


using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.JSON;

#nullable enable

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
     public class InsertDictionaryResponse : InsertCollectionResponse
    {
        public IList<string>? keys { get; set; }
        public override void Deserialize(CompactReader reader)
        {
            // Order of Deserialization loop and operations matters
            base.Deserialize(reader);
            keys = SerializationUtility.DeserializeClusteredList<string>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            // Order of serialization loop and operations matters
            base.Serialize(writer);
			// The cast requires keys to be a ClusteredList<string> or null; any other IList type
			// throws InvalidCastException.
			SerializationUtility.SerializeClusteredList((ClusteredList<string>)keys, writer);
        }
    }
}
