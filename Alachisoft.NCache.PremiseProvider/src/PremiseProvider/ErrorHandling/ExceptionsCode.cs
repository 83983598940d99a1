/*
 * Gives the cluster manager its own names for codes of ErrorCodes.Communication, each const equal
 * to its source, so any of them can go straight to ErrorMessages.GetErrorMessage. Being const, the
 * values compile into callers as literals, so a changed source value needs those callers rebuilt.
 */
namespace Alachisoft.NCache.PremiseProvider.ErrorHandling
{
    /// <summary>The cluster manager's names for the management error codes of <see cref="ErrorCodes.Communication"/>.</summary>
    public static class ExceptionsCode
    {
        public const int CacheNameAlreadyExistOnNode = ErrorCodes.Communication.CACHE_ALREADY_REGISTERED;
        public const int DifferentConfigIdFound = ErrorCodes.Communication.CACHE_CONFIG_ID_MISMATCH;
        public const int DifferentDeploymentIdFound = ErrorCodes.Communication.CACHE_DEPLOYMENT_VERSION_MISMATCH;
        public const int DifferentVersionIdFound = ErrorCodes.Communication.CACHE_CONFIG_VERSION_MISMATCH;
        public const int CacheNotRegisteredOnServerNode = ErrorCodes.Communication.CACHE_NOT_REGISTERED;
        public const int ClientCacheAlreadyExist = ErrorCodes.Communication.CLIENT_CACHE_ALREADY_EXISTS;
        public const int ClientNodeNotFound = ErrorCodes.Communication.NO_CLIENTS_TO_CREATE_CLIENTCACHE;
        /// <summary>
        /// Equal to Events.SERVER_NOT_REACHABLE and PremiseErrorCodes.ErrorInCommunicationServer,
        /// so one switch can't list two of these as separate case labels.
        /// </summary>
        public const int UnableToReachNode = ErrorCodes.Communication.NODE_NOT_AVAILABLE;
        public const int CacheNotFoundOnNode = ErrorCodes.Communication.CACHE_DOES_NOT_EXIST;
        public const int CacheNotStartedOnNode = ErrorCodes.Communication.CACHE_NOT_RUNNING;
        public const int TestStressFailed = ErrorCodes.Communication.GENERAL_PROBLEM;
        public const int CacheIsPartOfBridge = ErrorCodes.Communication.CACHE_CONNECTED_TO_BRIDGE;
    }
}
