/*
 * Wraps T's generic CompareTo(T) as an IComparer<T>; a null reference x throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class TypeDefComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return x.CompareTo(y);
        }
    }
}
