namespace Alachisoft.NCache.Caching.Topologies
{
    public abstract partial class CacheBase
    {
        /// <summary>
        /// A state transfer into this cache has ended; <paramref name="result"/> is the error that
        /// ended it, or null. A layer that waits for its data before it serves overrides this.
        /// </summary>
        internal virtual void EndStateTransfer(object result)
        {
        }
    }
}
