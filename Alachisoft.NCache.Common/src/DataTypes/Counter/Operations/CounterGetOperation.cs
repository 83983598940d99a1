/*
 * A counter read request that adds no fields of its own, so it serializes only the base request's
 * name, kind and lock.
 */
using System;

namespace Alachisoft.NCache.Common.DataTypes.Counter.Operations
{
    /// <summary>
    /// Reads a counter's value.
    /// </summary>
    public class CounterGetOperation : CounterOperationBase
    {
        public CounterGetOperation(string name, string lockId, TimeSpan lockTimeout)
            : base(name, lockId, lockTimeout)
        {
        }
    }
}
