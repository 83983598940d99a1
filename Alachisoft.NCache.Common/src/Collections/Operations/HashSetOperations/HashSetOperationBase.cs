/*
 * Shared base for set operations: it passes the name, data type, lock id and lock timeout to the
 * common base and makes each subclass report its operation kind.
 */
using System;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.Collections.Operations.HashSetOperations
{

    public abstract class HashSetOperationBase : DataTypesOperationBase
    {
        public HashSetOperationBase(string name,
        DistributedDataType collectionType,
        string lockId,
        TimeSpan lockTimeout) :
        base(name, collectionType, lockId, lockTimeout)
        {

        }

        /// <summary>
        /// Subclasses override this with a constant kind.
        /// </summary>
        public abstract HashSetOperationType HashSetOperationBaseType
        {
            get;
        }
    }
}
