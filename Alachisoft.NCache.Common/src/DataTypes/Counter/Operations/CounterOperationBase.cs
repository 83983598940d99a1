/*
 * Fixes the kind to Counter for every counter request, so counter subclasses pass the shared base
 * only a name, lock id and timeout.
 */
using System;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Common.DataTypes.Counter.Operations
{
    /// <summary>
    /// Common base of the counter requests.
    /// </summary>
    public abstract class CounterOperationBase : DataTypesOperationBase
    {
        protected CounterOperationBase(string name, string lockId, TimeSpan lockTimeout)
            : base(name, DistributedDataType.Counter, lockId, lockTimeout)
        {
        }
    }
}
