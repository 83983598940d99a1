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
        static IDictionary<int, string> s_errorMessageMap;

        static ErrorMessages()
        {
            // Add throws on a duplicate key, so a code listed twice would fail type initialization
            // and make every lookup throw.
            s_errorMessageMap = new HashVector<int, string>();
            s_errorMessageMap.Add(10002, ExceptionResource.Cache_Already_Regsitered);
            s_errorMessageMap.Add(10006, ExceptionResource.Cache_Not_Registered);
            s_errorMessageMap.Add(10017, ExceptionResource.Cache_Does_Not_Exist);
            s_errorMessageMap.Add(10003, ExceptionResource.Cache_Config_ID_Mismatch);
            s_errorMessageMap.Add(10004, ExceptionResource.Cache_Deployment_Version_Mismatch);
            s_errorMessageMap.Add(10005, ExceptionResource.Cache_Config_Version_Mismatch);
            s_errorMessageMap.Add(10008, ExceptionResource.Cache_Existance_Validation);
            s_errorMessageMap.Add(10013, ExceptionResource.Client_Installation_Error);
            s_errorMessageMap.Add(10009, ExceptionResource.Client_Cache_Already_Exists);
            s_errorMessageMap.Add(10010, ExceptionResource.No_Clients_To_Create_ClientCache);
            s_errorMessageMap.Add(10011, ExceptionResource.Invalid_Cache_Name);
            s_errorMessageMap.Add(10012, ExceptionResource.Node_Not_Authorized);
            s_errorMessageMap.Add(10014, ExceptionResource.Node_Not_Available);
            s_errorMessageMap.Add(10015, ExceptionResource.Node_Not_Started);
            s_errorMessageMap.Add(10016, ExceptionResource.Node_Already_Added);
            s_errorMessageMap.Add(11000, ExceptionResource.Node_Connected_To_Bridge);
            s_errorMessageMap.Add(11001, ExceptionResource.Cache_Connected_To_Bridge);
            s_errorMessageMap.Add(11002, ExceptionResource.Bridge_Already_Regsitered);
            s_errorMessageMap.Add(11006, ExceptionResource.Bridge_Not_Registered);
            s_errorMessageMap.Add(11003, ExceptionResource.Bridge_Config_ID_Mismatch);
            s_errorMessageMap.Add(11004, ExceptionResource.Bridge_Deployment_Version_Mismatch);
            s_errorMessageMap.Add(10018, ExceptionResource.Cannot_Remove_Cache);
            s_errorMessageMap.Add(11008, ExceptionResource.Bridge_Node_Not_Available);
            s_errorMessageMap.Add(11009, ExceptionResource.Bridge_Creation_In_Dev_Installation);
            s_errorMessageMap.Add(10023, ExceptionResource.Cache_Not_Running);
            s_errorMessageMap.Add(10024, ExceptionResource.Inproc_Cache_Test_Stress_Not_Supported);
            s_errorMessageMap.Add(Events.USER_MISSING_ROLE_OPERATION, ExceptionResource.User_Missing_Role_Operation);
        }

        /// <summary>
        /// Parameters fill the template's numbered placeholders, so a template with {0} and {1}
        /// needs at least two entries or string.Format throws.
        /// </summary>
        public static string GetErrorMessage(int errorCode, params string[] parameters)
        {
            string errorMessage;

            if (s_errorMessageMap.TryGetValue(errorCode, out errorMessage))
            {
                // With no parameters the template is returned as is, placeholders included.
                if (parameters is null)
                {
                    return errorMessage;
                }
                else
                {
                    return string.Format(errorMessage, parameters);
                }
            }
            else
                return string.Format(" ({0}) in error to exception map", errorCode);
        }
    }
}
