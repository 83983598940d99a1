/*
 * Adds a list of string keys to CollectionResponse<T> and carries it through compact serialization
 * after the base fields. Serialize and Deserialize must both handle the base part first and the
 * keys second, or the reader misreads the stream.
 */
using System.Collections.Generic;


using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;
using System.Collections;

#nullable enable

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
     public class DictionaryResponse<T> : CollectionResponse<T>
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

			// The cast requires keys to be a ClusteredList<string> or null; any other IList
			// implementation throws InvalidCastException.
			SerializationUtility.SerializeClusteredList((ClusteredList<string>)keys, writer);
        }
    }
}
