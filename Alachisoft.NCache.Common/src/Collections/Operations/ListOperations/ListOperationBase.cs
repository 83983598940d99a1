/*
 * Shared base for list operations that passes the name, data type, lock id and lock timeout to the
 * common base.
 */
using System;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.DataTypes;

namespace Alachisoft.NCache.Common.Collections.Operations.ListOperations
{
    public abstract class ListOperationBase : DataTypesOperationBase
    {
        public ListOperationBase(string name,
        DistributedDataType collectionType,
        string lockId,
        TimeSpan lockTimeout) :
        base(name, collectionType, lockId, lockTimeout)
        {

        }

        /// <summary>
        /// Each list operation overrides this with a constant naming its kind.
        /// </summary>
        public abstract ListOperationType ListOperationBaseType
        {
            get;
        }
    }
}
