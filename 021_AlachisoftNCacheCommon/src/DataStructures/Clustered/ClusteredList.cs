using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// List used for data structure contents and bulk operation payloads.
    /// </summary>
    public class ClusteredList<T> : List<T>
    {
        public ClusteredList()
        {
        }

        public ClusteredList(IEnumerable<T> collection) : base(collection)
        {
        }
    }
}
