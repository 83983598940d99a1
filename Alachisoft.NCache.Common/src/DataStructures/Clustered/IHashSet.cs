using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// Set of distinct values carried by set requests.
    /// </summary>
    public interface IHashSet<T> : ISet<T>
    {
    }

    public class ClusteredHashSet<T> : HashSet<T>, IHashSet<T>
    {
    }
}
