namespace Alachisoft.NCache.Caching.Topologies.Local
{
    internal partial class LocalCacheImpl
    {
        /// <summary>
        /// For the client cache, which is made from its own settings alone; the store beneath,
        /// the listener and the runtime context are put in place by <see cref="Attach"/>.
        /// </summary>
        protected LocalCacheImpl()
            : base(null, null, null)
        {
        }

        /// <summary>Puts the store this layer hands its operations to, its listener and the runtime context in place.</summary>
        internal void Attach(CacheBase cache, ICacheEventsListener listener, CacheRuntimeContext context)
        {
            _context = context;
            Listener = listener;
            Internal = cache;
        }
    }
}
