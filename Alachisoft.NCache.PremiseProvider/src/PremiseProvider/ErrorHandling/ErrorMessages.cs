/*
 * Turns numeric management error codes into readable messages. The static constructor fills one
 * dictionary that maps codes from ErrorCodes.Communication, plus one code from Events, to
 * ExceptionResource templates. The runtime runs that constructor before the class is first used,
 * so GetErrorMessage sees the filled map. GetErrorMessage fills a template's placeholders from the
 * caller's strings and answers an unknown code with a short text instead of an exception.
 * Constants in ExceptionsCode, Events and PremiseErrorCodes reuse these ints, so they can be
 * passed here, the enum after a cast to int.
 */
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.PremiseProvider.ErrorHandling;
using System.Collections.Generic;

namespace Alachisoft.NCache.PremiseProvider.ErrorHandling
{
    /// <summary>
    /// Maps numeric management error codes to resource message templates; the map is built once in
    /// the static constructor and only read afterwards.
    /// </summary>
    public class ErrorMessages
    {
        /// <summary>
        /// Keyed by error code and holding the template text; it is written in the static
        /// constructor and read through TryGetValue.
        /// </summary>
        static IDictionary<int, string> s_errorMessageMap;

        /// <summary>
        /// The runtime runs this once, thread-safely, before the first access to ErrorMessages; if
        /// it throws, each later use of the type raises TypeInitializationException.
        /// </summary>
        static ErrorMessages()
        {
            // Add throws on a duplicate key, so a code listed twice would fail type initialization
            // and make every lookup throw.
            s_errorMessageMap = new HashVector<int, string>();
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_ALREADY_REGISTERED, ExceptionResource.Cache_Already_Regsitered);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_NOT_REGISTERED, ExceptionResource.Cache_Not_Registered);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_DOES_NOT_EXIST, ExceptionResource.Cache_Does_Not_Exist);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_CONFIG_ID_MISMATCH, ExceptionResource.Cache_Config_ID_Mismatch);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_DEPLOYMENT_VERSION_MISMATCH, ExceptionResource.Cache_Deployment_Version_Mismatch);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_CONFIG_VERSION_MISMATCH, ExceptionResource.Cache_Config_Version_Mismatch);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_EXISTANCE_VALIDATION, ExceptionResource.Cache_Existance_Validation);
            s_errorMessageMap.Add(ErrorCodes.Communication.CLIENT_INSTALLATION_ERROR, ExceptionResource.Client_Installation_Error);
            s_errorMessageMap.Add(ErrorCodes.Communication.CLIENT_CACHE_ALREADY_EXISTS, ExceptionResource.Client_Cache_Already_Exists);
            s_errorMessageMap.Add(ErrorCodes.Communication.NO_CLIENTS_TO_CREATE_CLIENTCACHE, ExceptionResource.No_Clients_To_Create_ClientCache);
            s_errorMessageMap.Add(ErrorCodes.Communication.INVALID_CACHE_NAME, ExceptionResource.Invalid_Cache_Name);
            s_errorMessageMap.Add(ErrorCodes.Communication.NODE_NOT_AUTHORIZED, ExceptionResource.Node_Not_Authorized);
            // Events.SERVER_NOT_REACHABLE, ExceptionsCode.UnableToReachNode and
            // PremiseErrorCodes.ErrorInCommunicationServer all equal this code, so each of them
            // gets the Node_Not_Available template.
            s_errorMessageMap.Add(ErrorCodes.Communication.NODE_NOT_AVAILABLE, ExceptionResource.Node_Not_Available);
            s_errorMessageMap.Add(ErrorCodes.Communication.NODE_NOT_STARTED, ExceptionResource.Node_Not_Started);
            s_errorMessageMap.Add(ErrorCodes.Communication.NODE_ALREADY_ADDED, ExceptionResource.Node_Already_Added);
            s_errorMessageMap.Add(ErrorCodes.Communication.NODE_CONNECTED_TO_BRIDGE, ExceptionResource.Node_Connected_To_Bridge);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_CONNECTED_TO_BRIDGE, ExceptionResource.Cache_Connected_To_Bridge);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_ALREADY_REGISTERED, ExceptionResource.Bridge_Already_Regsitered);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_NOT_REGISTERED, ExceptionResource.Bridge_Not_Registered);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_CONFIG_ID_MISMATCH, ExceptionResource.Bridge_Config_ID_Mismatch);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_DEPLOYMENT_VERSION_MISMATCH, ExceptionResource.Bridge_Deployment_Version_Mismatch);
            s_errorMessageMap.Add(ErrorCodes.Communication.CANNOT_REMOVE_CACHE, ExceptionResource.Cannot_Remove_Cache);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_NODE_NOT_AVAILABLE, ExceptionResource.Bridge_Node_Not_Available);
            s_errorMessageMap.Add(ErrorCodes.Communication.BRIDGE_CREATION_IN_DEV_INSTALLATION, ExceptionResource.Bridge_Creation_In_Dev_Installation);
            s_errorMessageMap.Add(ErrorCodes.Communication.CACHE_NOT_RUNNING, ExceptionResource.Cache_Not_Running);
            s_errorMessageMap.Add(ErrorCodes.Communication.INPROC_CACHE_TEST_STRESS_NOT_SUPPORTED, ExceptionResource.Inproc_Cache_Test_Stress_Not_Supported);
            // The one key taken from Events instead of ErrorCodes.Communication, so
            // GetErrorMessage(10025) finds this template.
            s_errorMessageMap.Add(Events.USER_MISSING_ROLE_OPERATION, ExceptionResource.User_Missing_Role_Operation);
        }

        /// <summary>
        /// Parameters fill the template's numbered placeholders, so a template with {0} and {1}
        /// needs at least two entries or string.Format throws.
        /// </summary>
        public static string GetErrorMessage(int errorCode, params string[] parameters)
        {
            string errorMessage;

            // A code absent from the map yields text rather than an exception, and any parameters
            // are ignored: code 99999, for instance, returns " (99999) in error to exception map"
            // with its leading space.
            if (s_errorMessageMap.TryGetValue(errorCode, out errorMessage))
            {
                // With no parameters the template is returned as is, placeholders included.
                if (parameters is null)
                {
                    // Only an explicit null array reaches this branch; a call with no extra
                    // arguments gets an empty array from params and goes to string.Format below.
                    return errorMessage;
                }
                else
                {
                    // string[] converts to object[], so each entry becomes one format argument: a
                    // template "Cache {0} on {1}" with "c1" and "n1" gives "Cache c1 on n1". With
                    // an empty array, any placeholder makes string.Format throw FormatException,
                    // and a template without placeholders comes back with doubled braces
                    // collapsed.
                    return string.Format(errorMessage, parameters);
                }
            }
            else
                return string.Format(" ({0}) in error to exception map", errorCode);
        }
    }
}
