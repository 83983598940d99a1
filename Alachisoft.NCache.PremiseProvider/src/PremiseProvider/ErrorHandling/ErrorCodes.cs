/*
 * Declares integer error codes as public constants inside a nested Communication class. Cache
 * codes occupy a contiguous block starting at 10000, and bridge codes occupy a separate block
 * starting at 11000. Because C# constants are compiled into every assembly that reads them,
 * changing a value here only takes effect in dependent code after that code is rebuilt.
 */
namespace Alachisoft.NCache.PremiseProvider.ErrorHandling
{
    public class ErrorCodes
    {
        public ErrorCodes() { }

        public class Communication
        {
            /// <summary>
            /// Cache codes run from 10000 to 10024 without gaps, so a code added after 10024 keeps
            /// this block contiguous.
            /// </summary>
            public const int UNKNOWN_ISSUE = 10000;
            public const int GENERAL_PROBLEM = 10001;
            public const int CACHE_ALREADY_REGISTERED = 10002;
            public const int CACHE_CONFIG_ID_MISMATCH = 10003;
            public const int CACHE_DEPLOYMENT_VERSION_MISMATCH = 10004;
            public const int CACHE_CONFIG_VERSION_MISMATCH = 10005;
            public const int CACHE_NOT_REGISTERED = 10006;
            public const int CACHE_REGISTERED_ANY_NODE = 10007;
            public const int CACHE_EXISTANCE_VALIDATION = 10008;
            public const int CLIENT_CACHE_ALREADY_EXISTS = 10009;
            public const int NO_CLIENTS_TO_CREATE_CLIENTCACHE = 10010;
            public const int INVALID_CACHE_NAME = 10011;
            public const int NODE_NOT_AUTHORIZED = 10012;
            public const int CLIENT_INSTALLATION_ERROR = 10013;
            public const int NODE_NOT_AVAILABLE = 10014;
            public const int NODE_NOT_STARTED = 10015;
            public const int NODE_ALREADY_ADDED = 10016;
            public const int CACHE_DOES_NOT_EXIST = 10017;
            public const int CANNOT_REMOVE_CACHE = 10018;
            public const int REMOVED_CACHE = 10019;
            public const int UPDATE_SECURITY_CONFIG_FAILURE = 10020;
            public const int GET_KEK_FAILURE = 10021;
            public const int GET_CEK_FAILURE = 10022;
            public const int CACHE_NOT_RUNNING = 10023;
            public const int INPROC_CACHE_TEST_STRESS_NOT_SUPPORTED = 10024;

            /// <summary>
            /// Bridge offsets 2 through 7 mirror the cache block. For example, 11002 and 10002 are
            /// both the already-registered case, and 11006 and 10006 are both the not-registered
            /// case.
            /// </summary>
            public const int NODE_CONNECTED_TO_BRIDGE = 11000;
            public const int CACHE_CONNECTED_TO_BRIDGE = 11001;
            public const int BRIDGE_ALREADY_REGISTERED = 11002;
            public const int BRIDGE_CONFIG_ID_MISMATCH = 11003;
            public const int BRIDGE_DEPLOYMENT_VERSION_MISMATCH = 11004;
            public const int BRIDGE_CONFIG_VERSION_MISMATCH = 11005;
            public const int BRIDGE_NOT_REGISTERED = 11006;
            public const int BRIDGE_REGISTERED_ANY_NODE = 11007;
            public const int BRIDGE_NODE_NOT_AVAILABLE = 11008;
            public const int BRIDGE_CREATION_IN_DEV_INSTALLATION = 11009;
        }
    }
}
