/*
 * Sorts numeric error codes into nested static classes by the area that raises them. The constants
 * are the keys ErrorMessages looks up text by.
 */
namespace Alachisoft.NCache.Common.ErrorHandling
{
    /// <summary>The codes of the errors the cache reports, by area; <see cref="ErrorMessages"/> holds their text.</summary>
    public static class ErrorCodes
    {
        public static class Common
        {
            public const int FAILED_TO_MAKE_SPACE_FOR_THE_ITEM = 40001;
        }

        public static class CacheBase
        {
            public const int OPERATION_FAILURE = 41001;
        }

        public static class PartitionOfReplicas
        {
            public const int NULL_DEPENDENT_ITEMS_IN_ADD = 43001;
        }

        public static class ServerCache
        {
            /// <summary>
            /// This code sits outside the 4xxxx range the other areas use. Its text says the cache
            /// behind a client cache is not reachable.
            /// </summary>
            public const int SERVER_NOT_REACHABLE = 17500;
        }

        public static class Persistence
        {
            public const int FAILED_TO_LOAD_FROM_PERSISTENCERESOURCE_CACHE_FULL = 47001;
            public const int LOADING_FROM_PERSISTENCE_RESOURCE_TIMED_OUT = 47002;
        }
    }
}
