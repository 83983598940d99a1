using System;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NGroups
{
    /// <summary>A member's answer to a call: the result, and apart from it the bytes of the item's value.</summary>
    public class OperationResponse : ICompactSerializable
    {
        public object SerializablePayload { get; set; }

        public Array UserPayload { get; set; }

        /// <summary>The sender's buffer of the payload; it stays on the sender.</summary>
        public System.IO.Stream SerilizationStream { get; set; }

        public void Deserialize(CompactReader reader)
        {
            SerializablePayload = reader.ReadObject();
            UserPayload = reader.ReadObject() as Array;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(SerializablePayload);
            writer.WriteObject(UserPayload);
        }
    }
}
