/*
 * Byte constants naming an uninitialized and an initialized observer state.
 */
namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    internal class SizeExpansionObserverState
    {
        public const byte NotInitialized = 1;
        public const byte Initialized = 2;
    }
}
