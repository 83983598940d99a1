namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit
{
    /// <summary>
    /// This class maintains the state of the persistence thread
    /// </summary>
    public class PersistenceThreadState
    {
        /// <summary>
        /// Persistence thread has been requested to stop
        /// </summary>
        public const byte PersistencePauseRequested = 0x1;

        /// <summary>
        /// Persistence thread is stopped
        /// </summary>
        public const byte PersistencePaused = 0x2;

        /// <summary>
        /// Persistence thread has been requested to resume
        /// </summary>
        public const byte PersistenceResumeRequested = 0x4;

        /// <summary>
        /// Persistence thread has been resumed
        /// </summary>
        public const byte PersistenceResumed = 0x8;

        /// <summary>
        /// States of a storage unit's persistence thread as its latch holds them.
        /// </summary>
        public const byte ThreadStarted = 0x10;
        public const byte ThreadPausing = 0x20;
        public const byte ThreadPaused = 0x40;
        public const byte ThreadResuming = 0x80;

        /// <summary>
        /// Returns string representation of <see cref="PersistenceThreadState"/>
        /// </summary>
        /// <param name="persistenceState"></param>
        public static string ToString(byte persistenceState)
        {
            // Values are single bit flags but are matched one by one, so a combination of flags
            // falls to the default.
            switch (persistenceState)
            {
                case PersistencePauseRequested:
                    return nameof(PersistencePauseRequested);
                case PersistencePaused:
                    return nameof(PersistencePaused);
                case PersistenceResumeRequested:
                    return nameof(PersistenceResumeRequested);
                case PersistenceResumed:
                    return nameof(PersistenceResumed);
                default:
                    // An unknown or combined state gives an empty string, not an exception.
                    return string.Empty;
            }
        }
    }
}
