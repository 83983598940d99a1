/*
 * Compares objects by reference identity, hashing with RuntimeHelpers.GetHashCode so any
 * overridden Equals or GetHashCode is bypassed; the private constructor makes Instance the only
 * instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Alachisoft.NCache.Serialization.Formatters
{
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        private ReferenceEqualityComparer() { }

        public bool Equals(object? x, object? y) => x == y;
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);

        public static readonly ReferenceEqualityComparer Instance = new();
    }
}
