/*
 * Base Razor page model that the manager's pages build on. The constructor takes the state ID
 * provider and persistent state store from the injected inverter. Each access to the session cache
 * or bridge manager properties passes the current state ID and a factory to a helper, and each
 * factory wraps the store cast to a hook interface. Other members read deserialized values from
 * the ASP.NET Core session, expose the stored credentials, and shape JSON payloads that carry
 * enough type information for the error page to rebuild an exception.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.WebManager.DependencyInjection;
using Alachisoft.NCache.WebManager.State;
using Alachisoft.NCache.WebManager.State.Management;
using System;
using System.Collections.Concurrent;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.State.Utility;
using QuaroTix.Pages.ErrorModel;

namespace Alachisoft.NCache.WebManager.Pages
{
    public abstract class AbstractPageModel : PageModel
    {
        /// <summary>
        /// Reads the session on every access, so it reflects the latest stored value and is null
        /// when nothing is stored under that key.
        /// </summary>
        protected SecurityModel securityModel => GetSessionValue<SecurityModel>("GetSecurityModel");
        protected IStateIdProvider StateIdProvider { get; }
        protected IPersistentStateStore PersistentStateStore { get; }
        protected string StateId => StateIdProvider.GetStateId(this);
        /// <summary>
        /// The helper receives the state ID and the factory method below; the factory is only the
        /// supplier, so the helper decides whether an existing manager is reused.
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
            // The `as` cast leaves the hook null when the store does not implement
            // ICacheUpdateOperationHook, so the manager then runs without a hook.
            return new SessionCacheManager(PersistentStateStore as ICacheUpdateOperationHook);
        }

        private SessionBridgeManager CreateSessionBridgeManager()
        {
            return new SessionBridgeManager(PersistentStateStore as IBridgeUpdateOperationHook);
        }

        protected T GetSessionValue<T>(string key)
        {
            var retVal = default(T);

            byte[] valueObj;
            // When the key is missing, the caller gets default(T), which is null for reference
            // types. A stored value of another type makes the cast throw.
            if (HttpContext.Session.TryGetValue(key, out valueObj))
                retVal = (T) Helper.DeSerialize(valueObj);
            return retVal;
        }

        protected virtual void PreOnGet()
        {
            byte[] valueObj;
            // Writes a fixed entry only when it is absent, so the session gets content on first
            // use and later calls change nothing.
            if (!HttpContext.Session.TryGetValue("Key", out valueObj))
            {
                HttpContext.Session.Set("Key", Helper.Serialize("Value"));
            }
        }

        protected virtual ActionResult OnGet()
        {
            // Default GET behaviour sends the user to the login page; derived pages override it.
            return RedirectToPage("/Auth/UserLogin");
        }

        /// <summary>
        /// Both out values are null and the result is false when the session holds no security
        /// model, so callers can branch on the return value alone.
        /// </summary>
        protected bool ShouldUseCredentials(out string username, out string password)
        {
            username = null;
            password = null;

            var securityModel = GetSessionValue<SecurityModel>("GetSecurityModel");

            if (securityModel != null)
            {
                username = securityModel.UserName;
                password = securityModel.Password;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets a serializable <code>JsonResult</code> with error details for use in redirection to error page.
        /// </summary>
        /// <param name="e">Exception that will be set to be redirected to.</param>
        /// <param name="errorReconstructArgs">Arguments that will be used to reconstruct exception's instance on error page.</param>
        protected JsonResult GetErrorRedirectData(Exception e, params object[] errorReconstructArgs)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var errorDetails = new ErrorDetails
            {
                Args = errorReconstructArgs,
                ErrorFullName = e.GetType().AssemblyQualifiedName,
            };

            return new JsonResult(new
            {
                errorMessage = e.Message,
                errorDetails = Helper.JsonSerialize(errorDetails)
            });
        }
        /// <summary>
        /// Gets a serializable <code>JsonResult</code> with error details for use in redirection to error page.
        /// </summary>
        /// <param name="errorMessage">Error message to display on popup on navigating to error page.</param>
        /// <param name="errorDetails">Error details that will be set to be redirected to.</param>
        protected JsonResult GetErrorRedirectData(ErrorDetails errorDetails, string errorMessage = null)
        {
            // A value equal to default(ErrorDetails) is rejected because it carries nothing to
            // rebuild an error from. The message may stay null.
            if (errorDetails.Equals(default(ErrorDetails)))
            {
                throw new ArgumentException("Cannot make use of the given argument.", nameof(errorDetails));
            }

            return new JsonResult(new
            {
                errorMessage,
                errorDetails = Helper.JsonSerialize(errorDetails)
            });
        }
    }
}
