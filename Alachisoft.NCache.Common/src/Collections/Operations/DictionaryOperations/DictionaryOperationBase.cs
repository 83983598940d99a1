using System;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations
{
    /// <summary>
    /// Common base for dictionary requests; the dictionary kind comes from
    /// DictionaryOperationBaseType and is not written to the stream.
    /// </summary>
    public abstract class DictionaryOperationBase : DataTypesOperationBase
    {
        public DictionaryOperationBase(string name,
        DistributedDataType collectionType,
        string lockId,
        TimeSpan lockTimeout) :
        base(name, collectionType, lockId, lockTimeout)
        {

        }

        public abstract DictionaryOperationType DictionaryOperationBaseType
        {
            get;
        }
    }
}
