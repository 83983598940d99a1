/*
 * Base Razor page model that ties each page to per-user state. The constructor takes a state id
 * provider and a persistent store from the injected inverter. StateId is requested from the
 * provider on every access and keys the session cache and bridge managers, which helpers fetch or
 * create through the private factories. Session values are stored as serialized bytes and read
 * back by GetSessionValue and ShouldUseCredentials. The GetErrorRedirectData overloads wrap error
 * details in a JSON RegistrationError object.
 */
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.SessionState;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.State;
using Alachisoft.NCache.WebManager.State.Management;
using Alachisoft.NCache.WebManager.State.Utility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuaroTix.Pages.ErrorModel;
using System;

namespace Alachisoft.NCache.WebManager.Pages
{
    public abstract class AbstractPageModel : PageModel
    {
        /// <summary>
        /// Reads the SecurityModel stored under the "GetSecurityModel" session key; the result is
        /// null when that key is absent.
        /// </summary>
        protected SecurityModel securityModel => GetSessionValue<SecurityModel>("GetSecurityModel");
        protected IStateIdProvider StateIdProvider { get; }
        protected IPersistentStateStore PersistentStateStore { get; }

        protected string StateId => StateIdProvider.GetStateId(this);

        /// <summary>
        /// Evaluated on each access: the helper receives the current state id and a factory to call
        /// when no manager exists yet for that id.
        /// </summary>
        protected SessionCacheManager SessionCacheManager => SessionCacheManagerHelper.GetOrCreateSessionCacheManager(StateId, CreateSessionCacheManager);

        protected SessionBridgeManager SessionBridgeManager => SessionBridgeManagerHelper.GetOrCreateSessionBridgeManager(StateId, CreateSessionBridgeManager);

        public AbstractPageModel(IDependencyInverter inverter)
        {
            StateIdProvider = inverter.StateIdProvider;
            PersistentStateStore = inverter.PersistentStateStore;
        }

        private SessionCacheManager CreateSessionCacheManager()
        {
            // The as cast yields null when the store does not implement the cache hook interface,
            // so the manager is then built with a null hook; the bridge factory below follows the
            // same pattern.
            return new SessionCacheManager(PersistentStateStore as PremiseProvider.Hook.ICacheUpdateOperationHook);
        }

        private SessionBridgeManager CreateSessionBridgeManager()
        {
            return new SessionBridgeManager(PersistentStateStore as PremiseProvider.Hook.IBridgeUpdateOperationHook);
        }

        protected T GetSessionValue<T>(string key)
        {
            T result = default;

            // A missing key returns default(T). A stored value of another type makes the direct
            // cast throw InvalidCastException.
            if (HttpContext.Session.TryGetValue(key, out byte[] data))
            {
                result = (T)data.DeSerialize();
            }

            return result;
        }

        /// <summary>
        /// Called after constructor and before OnGet/OnPost on page for the very first time. Use for overriding global session variables.
        /// </summary>
        protected virtual void PreOnGet()
        {
            // Writes the placeholder only when the key is absent, so an existing value is never
            // overwritten.
            if(!HttpContext.Session.TryGetValue("Key", out byte[] data))
                HttpContext.Session.Set("Key", "Value".Serialize());
        }

        /// <summary>
        /// Sets username and password if session has security model, and user os initiating a remote connection
        /// </summary>
        protected bool ShouldUseCredentials(out string? username, out string? password)
        {
            username = null;
            password = null;

            if (HttpContext.Session.TryGetValue("GetSecurityModel", out byte[] data))
            {
                // The type pattern fails both for data that is not a SecurityModel and, with the
                // outer check, for a missing key; in either case both outs stay null and the
                // method returns false.
                if (data.DeSerialize() is SecurityModel securityModel)
                {
                    username = securityModel.UserName;
                    password = securityModel.Password;
                    return true;
                }
            }

            return false;
        }

        protected JsonResult GetErrorRedirectData(Exception e, params object[] errorReconstructArgs)
        {
            if(e == null) throw new ArgumentNullException(nameof(e));

            // The exception's assembly-qualified type name and the caller's args are serialized
            // beside the message under RegistrationError.
            var details = new ErrorDetails()
            {
                Args = errorReconstructArgs,
                ErrorFullName = e.GetType().AssemblyQualifiedName
            };

            return new JsonResult(new { RegistrationError = new { ErrorMessage = e.Message, ErrorDetails = Helper.JsonSerialize(details) } });
        }

        protected JsonResult GetErrorRedirectData(ErrorDetails errorDetails, string errorMessage = null)
        {
            // An ErrorDetails equal to its default value is rejected with ArgumentException. The
            // message is optional and is sent as null when omitted.
            if(errorDetails.Equals(default(ErrorDetails))) throw new ArgumentException("Cannot make use of the given argument.", nameof(errorDetails));

            return new JsonResult(new { RegistrationError = new { ErrorMessage = errorMessage, ErrorDetails = Helper.JsonSerialize(errorDetails) } });
        }
    }
}
