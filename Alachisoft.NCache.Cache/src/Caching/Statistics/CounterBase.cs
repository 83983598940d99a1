/*
 * An empty abstract base that counter types derive from.
 */
namespace Alachisoft.NCache.Caching.Statistics
{
    public abstract class CounterBase
    {
#region	/                 --- Constructors ---           /
        /// <summary>
        /// Protected, so only derived classes can call it.
        /// </summary>
        protected CounterBase()
        {
        }
#endregion
    }
}
