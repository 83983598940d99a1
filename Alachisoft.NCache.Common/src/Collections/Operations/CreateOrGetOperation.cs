using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using System;

namespace Alachisoft.NCache.Common.Collections.Operations
{
    /// <summary>
    /// Fetches a collection by name or creates it; it carries no lock id and an unbounded lock
    /// timeout, so nothing beyond the base fields is sent.
    /// </summary>
    public class CreateOrGetOperation : DataTypesOperationBase, ICompactSerializable
    {
        public CreateOrGetOperation(string name, DistributedDataType dataType) : base(name, dataType, null, TimeSpan.MaxValue)
        {
        }

        /// <summary>The value a counter starts at.</summary>
        public long InitialValue { get; set; }

        /// <summary>How a get may load a missing data type from the data source.</summary>
        public ReadThruOptions ReadThruOptions { get; set; }

        public override void Deserialize(CompactReader reader)
        {
            base.Deserialize(reader);
        }

        public override void Serialize(CompactWriter writer)
        {
            base.Serialize(writer);
        }
    }
}
