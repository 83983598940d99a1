using System.Collections;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>Untyped list for key lists that may grow large.</summary>
    public class ClusteredArrayList : ArrayList
    {
        public ClusteredArrayList()
        {
        }

        public ClusteredArrayList(int capacity) : base(capacity)
        {
        }

        public ClusteredArrayList(ICollection collection) : base(collection)
        {
        }
    }
}
