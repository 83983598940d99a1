namespace Alachisoft.NCache.Common.Stats
{
    /// <summary>Status bits of a bridge replicator's shutdown latch: idle, shutting down, shut down.</summary>
    public static class BridgeRemoval
    {
        public const byte SHUTDOWN_IDLE = 1;
        public const byte SHUTDOWN_INPROGRESS = 2;
        public const byte SHUTDOWN_COMPLETED = 4;
    }
}
