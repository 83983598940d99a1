using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Common
{
    /// <summary>Sets handed out through a pool (kept apart from <c>BitSet.cs</c>, which the monitor's net48 build links alone).</summary>
    public partial class BitSet
    {
        /// <summary>A new set of the pool (the pool hands out new objects); <paramref name="id"/> names the caller.</summary>
        public static BitSet CreateAndMarkInUse(PoolManager poolManager, int id)
        {
            return new BitSet();
        }
    }
}
