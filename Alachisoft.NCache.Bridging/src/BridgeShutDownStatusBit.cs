using Alachisoft.NCache.Bridging.Queues;

namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// Status bits of a bridge's shutdown latch. The two queue bits are the queue latch's own
    /// (QueueStatus), since the bridge reads and sets them on its queue's latch.
    /// </summary>
    internal class BridgeShutDownStatusBit
    {
        public const byte BridgeNone = 0;
        public const byte BridgeZero = 0;
        public const byte BridgeIsRunning = 1;
        public const byte QueueStatusInitialized = QueueStatus.INITIALIZED;
        public const byte QueueFull = QueueStatus.FULL;
        public const byte BridgeIsStopped = 16;
        public const byte BridgeIsGracefulDown = 32;
        public const byte BridgeStatusDisposed = 64;
    }
}
