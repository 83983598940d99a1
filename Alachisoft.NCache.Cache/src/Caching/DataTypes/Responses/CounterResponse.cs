/*
 * Counter operation response carrying the counter's new and previous values as 64-bit integers
 * after the base response fields. Deserialize reads Value then OldValue, the same order Serialize
 * writes them.
 */
using System;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Caching.DataTypes.Operations;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Caching.DataTypes.Responses
{
    public class CounterResponse : DataTypesResponseBase
    {
        public Int64 Value { get; set; }

        public Int64 OldValue { get; set; }

        #region ICompactSerializable

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
            Value = reader.ReadInt64();
            OldValue = reader.ReadInt64();
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
            writer.Write(Value);
            writer.Write(OldValue);

        }

        #endregion
    }
}
