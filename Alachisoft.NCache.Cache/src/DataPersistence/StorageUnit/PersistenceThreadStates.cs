namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// States of a bucket's persistence, one bit each, as its latch holds them.
    /// </summary>
    internal class PersistenceThreadStates
    {
        public const byte NONE = 0;
        public const byte IDLE = 1;
        public const byte RUNNING = 2;
        public const byte EXECUTING_AUTO = 4;
        public const byte PAUSE_REQUESTED = 8;
        public const byte PAUSED = 16;
    }
}
