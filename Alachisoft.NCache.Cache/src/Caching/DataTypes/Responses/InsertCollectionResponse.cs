/*
 * Extends CollectionResponseBase with OldValues, a list of JSON values, and carries it through
 * compact serialization. The base fields are written and read first and OldValues second, so both
 * methods must keep this order.
 */
using System.Collections;
using System.Collections.Generic;

using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.JSON;

#nullable enable

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
    /// <summary>
    /// Result of operation in list cache
    /// </summary>
     public class InsertCollectionResponse : CollectionResponseBase
    {
        /// <summary>
        /// May be null. Serialize casts it to ClusteredList&lt;ExtendedJsonValueBase&gt;, so
        /// assigning any other IList type makes serialization throw InvalidCastException.
        /// </summary>
        public IList<ExtendedJsonValueBase>? OldValues { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            // Order of Deserialization loop and operations matters
            base.Deserialize(reader);
            OldValues = SerializationUtility.DeserializeClusteredList<ExtendedJsonValueBase>(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            // Order of serialization loop and operations matters
            base.Serialize(writer);
            SerializationUtility.SerializeClusteredList((ClusteredList<ExtendedJsonValueBase>)OldValues, writer);
        }
    }
}
