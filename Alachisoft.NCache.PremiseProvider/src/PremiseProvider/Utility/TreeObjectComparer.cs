/*
 * Wraps T's non-generic CompareTo(object) as an IComparer<T>; y is passed as object.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class TreeObjectComparer<T> : IComparer<T> where T : IComparable
    {
        public int Compare(T x, T y)
        {
            return x.CompareTo(y);
        }
    }
}
