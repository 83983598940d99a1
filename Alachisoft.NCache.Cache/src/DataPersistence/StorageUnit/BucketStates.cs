/*
 * Byte constants for a bucket's load, transfer and persistence states, each class with a ToString
 * that maps a value back to a readable name. Values within a class are distinct bits. The extra
 * uppercase names either alias an existing value or add a new bit, and any value without a case,
 * combinations of bits included, maps to the empty string.
 */
namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// The aliases share values with the first names, so ToString reports LOADED as "Loaded" and
    /// Cancelled as "LoadingCancelled". NONE has no case and yields the empty string.
    /// </summary>
    internal class BucketLoadState
    {
        public const byte NotLoaded = 1;
        public const byte LoadingRequested = 2;
        public const byte Loading = 4;
        public const byte LoadingCancelled = 8;
        public const byte LoadingFailed = 16;
        public const byte Loaded = 32;

        // The names the bucket persister uses.
        public const byte NONE = 0;
        /// <summary>
        /// RUNNING takes the next free bit, 64, beyond the six loading states.
        /// </summary>
        public const byte RUNNING = 64;
        public const byte LOADED = Loaded;
        public const byte Cancelled = LoadingCancelled;
        public const byte Failed = LoadingFailed;

        public static string ToString(byte loadState)
        {
            switch (loadState)
            {
                case NotLoaded:
                    return "NotLoaded";
                case LoadingRequested:
                    return "LoadingRequested";
                case Loading:
                    return "Loading";
                case LoadingCancelled:
                    return "LoadingCancelled";
                case LoadingFailed:
                    return "LoadingFailed";
                case Loaded:
                    return "Loaded";
                case RUNNING:
                    return "RUNNING";
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// DATA_RECEIVING equals Receiving and prints as "Receiving"; RECEIVED and IDLE continue the
    /// bit sequence at 8 and 16.
    /// </summary>
    internal class BucketTransferState
    {
        public const byte Sending = 1;
        public const byte Receiving = 2;
        public const byte Transfered = 4;

        // The names the bucket persister uses.
        public const byte DATA_RECEIVING = Receiving;
        public const byte RECEIVED = 8;
        public const byte IDLE = 16;

        public static string ToString(byte transferState)
        {
            switch (transferState)
            {
                case Sending:
                    return "Sending";
                case Receiving:
                    return "Receiving";
                case Transfered:
                    return "Transfered";
                case RECEIVED:
                    return "RECEIVED";
                case IDLE:
                    return "IDLE";
            }
            return string.Empty;
        }

    }



    /// <summary>
    /// Only three states are defined; 0 or any unlisted value prints as the empty string.
    /// </summary>
    internal class BucketPersistenceState
    {
        public const byte ReadyToPersist = 1;
        public const byte PersistenceRequested = 2;
        public const byte Persisting = 4;


        public static string ToString(byte persistenceState)
        {
            switch (persistenceState)
            {
                case ReadyToPersist:
                    return "ReadyToPesrsist";
                case PersistenceRequested:
                    return "PersistenceRequested";
                case Persisting:
                    return "Persisting";

            }
            return string.Empty;
        }

    }

}
