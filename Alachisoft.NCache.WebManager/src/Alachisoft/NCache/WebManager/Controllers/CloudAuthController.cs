/*
 * Runs an OIDC authorization-code sign-in through the injected ICloudAuthService under cloud/auth.
 * Login and Relogin clear stored tokens, put a fresh state, nonce and redirect URI into the
 * session, and redirect to the provider. The provider's callback reaches Index (GET) or IndexPost
 * (POST), which share HandleCallbackAsync. That method checks the state, exchanges the code and
 * validates the id token with the stored nonce. It then asks the provider to authorize the user,
 * keeps the tokens in session and redirects to ClusteredCaches. Each failure redirects to the user
 * login page with a message.
 */
using System;
using System.Threading.Tasks;

using Alachisoft.NCache.WebManager.Cloud;
using Alachisoft.NCache.WebManager.Cloud.Identity;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Controllers
{
    [Route("cloud/auth")]
    public class CloudAuthController : Controller
    {
        /// <summary>
        /// Per-session keys. The three OAuth entries live from sign-in start until the callback
        /// consumes them, and the three token entries hold the result of a successful sign-in.
        /// </summary>
        public const string OAuthStateSessionKey = "AzureOAuthState";

        public const string OAuthNonceSessionKey = "AzureOAuthNonce";

        public const string OAuthRedirectUriSessionKey = "AzureOAuthRedirectUri";

        public const string AccessTokenSessionKey = "AzureAccessToken";

        public const string IdTokenSessionKey = "AzureIdToken";

        public const string RefreshTokenSessionKey = "AzureRefreshToken";

        /// <summary>
        /// Counts automatic restarts after a state mismatch. RetryCookieOptions limits it to the
        /// callback path and a two-minute lifetime.
        /// </summary>
        private const string RetryCookieName = ".NCache.CloudAuth.Retry";

        /// <summary>
        /// With 3, mismatching callbacks restart sign-in up to three times in a row, and the fourth
        /// gives up. That is why the log counts attempts out of 4.
        /// </summary>
        private const int MaxSignInRetries = 3;

        private readonly ICloudAuthService _cloudAuth;
        private readonly ILogger<CloudAuthController> _logger;

        public CloudAuthController(ICloudAuthService cloudAuth, ILogger<CloudAuthController> logger)
        {
            _cloudAuth = cloudAuth;
            _logger = logger;
        }

        /// <summary>
        /// Runs before every action here, so outside a cloud install every route, including the
        /// callback, answers 404 and no session data is touched.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!CloudInstallation.IsCloud)
            {
                context.Result = NotFound();
                return;
            }

            base.OnActionExecuting(context);
        }

        [HttpGet("login")]
        public Task<IActionResult> Login()
        {
            return StartSignInAsync(forceReauthentication: false);
        }

        [HttpGet("relogin")]
        public Task<IActionResult> Relogin()
        {
            return StartSignInAsync(forceReauthentication: true);
        }

        /// <summary>
        /// Shared by Login and Relogin, which differ only in which URL builder is called at the
        /// end.
        /// </summary>
        private async Task<IActionResult> StartSignInAsync(bool forceReauthentication)
        {
            ICloudAuthSettings settings = await _cloudAuth.GetAuthSettingsAsync();
            if (settings == null)
            {
                _logger?.LogWarning("Cloud sign-in was requested but no cloud identity provider is configured for this environment.");
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in is not available in this environment.");
            }

            // Tokens from an earlier sign-in are dropped before the new attempt, so a failed
            // attempt leaves the session with no tokens.
            HttpContext.Session.Remove(AccessTokenSessionKey);
            HttpContext.Session.Remove(IdTokenSessionKey);
            HttpContext.Session.Remove(RefreshTokenSessionKey);

            // The "N" format gives 32 hex digits without dashes. The state ties the callback to
            // this session, and the nonce is later passed to ValidateIdTokenAsync as the expected
            // value.
            string state = Guid.NewGuid().ToString("N");
            string nonce = Guid.NewGuid().ToString("N");

            // The configured public origin comes first; the request-derived address is only a fallback when no origin has been resolved.
            string redirectUri = ResolveRedirectUri(settings);
            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                redirectUri = RedirectUriFromRequest();
                _logger?.LogWarning("No cloud redirect-URI tag/config found; derived {RedirectUri} from the request.", redirectUri);
            }

            // The redirect URI is stored so the code exchange sends the same value the authorize
            // request used, even if configuration or the request host differ at callback time.
            HttpContext.Session.SetString(OAuthStateSessionKey, state);
            HttpContext.Session.SetString(OAuthNonceSessionKey, nonce);
            HttpContext.Session.SetString(OAuthRedirectUriSessionKey, redirectUri);

            string url = forceReauthentication
                ? _cloudAuth.BuildReauthenticateUrl(settings, redirectUri, state, nonce)
                : _cloudAuth.BuildAuthorizeUrl(settings, redirectUri, state, nonce);

            _logger?.LogInformation("Starting {Provider} sign-in (forceReauthentication={Force}).", _cloudAuth.ProviderDisplayName, forceReauthentication);
            return Redirect(url);
        }

        /// <summary>
        /// The GET and POST callbacks bind the same parameters, from the query and from the form
        /// respectively, so the callback works whichever way the provider returns.
        /// error_description is mapped by its name.
        /// </summary>
        [HttpGet]
        public Task<IActionResult> Index(
          [FromQuery] string code,
          [FromQuery] string state,
          [FromQuery] string error,
          [FromQuery(Name = "error_description")] string errorDescription,
          System.Threading.CancellationToken cancellationToken)
        {
            return HandleCallbackAsync(code, state, error, errorDescription, cancellationToken);
        }

        [HttpPost]
        public Task<IActionResult> IndexPost(
          [FromForm] string code,
          [FromForm] string state,
          [FromForm] string error,
          [FromForm(Name = "error_description")] string errorDescription,
          System.Threading.CancellationToken cancellationToken)
        {
            return HandleCallbackAsync(code, state, error, errorDescription, cancellationToken);
        }

        private async Task<IActionResult> HandleCallbackAsync(
          string code,
          string state,
          string error,
          string errorDescription,
          System.Threading.CancellationToken cancellationToken)
        {
            // Order of checks: a provider error comes first, then a bare visit with neither code
            // nor state, which goes to the login page with no message. A missing code comes next,
            // and the state check last.
            if (!string.IsNullOrEmpty(error))
            {
                _logger?.LogWarning(
                  "{Provider} sign-in returned an error: {Error} - {ErrorDescription}",
                  _cloudAuth.ProviderDisplayName, error, errorDescription);
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: " + error);
            }

            if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(state))
            {
                return Redirect("~/Auth/UserLogin");
            }

            if (string.IsNullOrEmpty(code))
            {
                _logger?.LogWarning("{Provider} callback received without an authorization code.", _cloudAuth.ProviderDisplayName);
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: no authorization code was returned.");
            }

            // The state is removed before the comparison, so each stored state matches at most one
            // callback, and a repeated callback takes the mismatch path.
            string expectedState = HttpContext.Session.GetString(OAuthStateSessionKey);
            HttpContext.Session.Remove(OAuthStateSessionKey);

            if (string.IsNullOrEmpty(expectedState) || !string.Equals(expectedState, state, StringComparison.Ordinal))
            {
                // A stale login window or a request routed to a different instance; restart the flow a few times before giving up.
                int.TryParse(Request.Cookies[RetryCookieName], out int retryCount);
                // A missing or non-numeric retry cookie leaves retryCount at 0, the value TryParse
                // produces on failure.
                _logger?.LogWarning(
                  "{Provider} state mismatch or missing (attempt {Attempt} of {Max}). Possible CSRF, expired session, or a callback routed to another instance.",
                  _cloudAuth.ProviderDisplayName, retryCount + 1, MaxSignInRetries + 1);

                // Trace: counts 0, 1 and 2 each set the cookie to count+1 and restart at login. At
                // count 3 the cookie is deleted and the user lands on the login page with an
                // error.
                if (retryCount < MaxSignInRetries)
                {
                    Response.Cookies.Append(RetryCookieName, (retryCount + 1).ToString(), RetryCookieOptions());
                    return Redirect("~/cloud/auth/login");
                }

                // Deleting a cookie needs the same path it was set with, hence the shared options.
                Response.Cookies.Delete(RetryCookieName, RetryCookieOptions());
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: the sign-in attempt could not be verified. Please sign in again.");
            }

            // The nonce is consumed the same way as the state. If it is missing, null reaches
            // ValidateIdTokenAsync and the implementation decides the outcome.
            string expectedNonce = HttpContext.Session.GetString(OAuthNonceSessionKey);
            HttpContext.Session.Remove(OAuthNonceSessionKey);

            try
            {
                // This is a separate request, so settings are fetched again, and null ends the
                // flow before any token request.
                ICloudAuthSettings settings = await _cloudAuth.GetAuthSettingsAsync();
                if (settings == null)
                {
                    return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in is not available in this environment.");
                }

                string redirectUri = HttpContext.Session.GetString(OAuthRedirectUriSessionKey);
                HttpContext.Session.Remove(OAuthRedirectUriSessionKey);
                // Covers a session that lost the stored value, using the same precedence as at
                // sign-in start: configured origin first, then the request.
                if (string.IsNullOrEmpty(redirectUri))
                {
                    redirectUri = ResolveRedirectUri(settings) ?? RedirectUriFromRequest();
                }

                // A null response counts as a failed exchange. Exceptions from the call fall to
                // the catch blocks below.
                JObject tokenResponse = await _cloudAuth.ExchangeCodeForTokensAsync(settings, code, redirectUri, cancellationToken);
                if (tokenResponse == null)
                {
                    return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: token exchange did not succeed.");
                }

                // Casting a missing property yields null, so absent access or refresh tokens are
                // tolerated. Only id_token is required.
                string accessToken = (string)tokenResponse["access_token"];
                string idToken = (string)tokenResponse["id_token"];
                string refreshToken = (string)tokenResponse["refresh_token"];

                if (string.IsNullOrEmpty(idToken))
                {
                    _logger?.LogError("{Provider} token response contained no id_token.", _cloudAuth.ProviderDisplayName);
                    return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: no identity token was returned.");
                }

                // The claims come only from validation, and the user name they yield must be
                // non-blank before the flow goes on.
                JObject claims = await _cloudAuth.ValidateIdTokenAsync(settings, idToken, expectedNonce);
                string userName = _cloudAuth.GetUserDisplayName(claims);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: the identity token carries no user name.");
                }

                // A valid identity can still be refused here. When the check returns false,
                // nothing is stored in the session.
                bool authorized = await _cloudAuth.AuthorizeUserAsync(settings, claims, accessToken, cancellationToken);
                if (!authorized)
                {
                    _logger?.LogWarning("{Provider} user {UserName} denied by the provider's authorization check.", _cloudAuth.ProviderDisplayName, userName);
                    return RedirectToLogin(_cloudAuth.AccessDeniedMessage);
                }

                // Tokens are stored only after every check above has passed.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    HttpContext.Session.SetString(AccessTokenSessionKey, accessToken);
                }

                HttpContext.Session.SetString(IdTokenSessionKey, idToken);

                if (!string.IsNullOrEmpty(refreshToken))
                {
                    HttpContext.Session.SetString(RefreshTokenSessionKey, refreshToken);
                }

                _logger?.LogInformation("{Provider} sign-in succeeded for {UserName}.", _cloudAuth.ProviderDisplayName, userName);

                // Success resets the retry counter, so a later mismatch gets the full three
                // restarts.
                Response.Cookies.Delete(RetryCookieName, RetryCookieOptions());
                return Redirect("~/ClusteredCaches");
            }
            catch (CloudAuthException cloudAuthEx)
            {
                // C# requires this more specific clause before the general one. Only the reason is
                // logged, and the user sees a fixed message.
                _logger?.LogWarning("{Provider} id_token validation failed: {Reason}", _cloudAuth.ProviderDisplayName, cloudAuthEx.Message);
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed: the identity token could not be validated.");
            }
            catch (Exception ex)
            {
                // Any other failure ends here with a generic message, including cancellation
                // through the request token and errors from the provider calls.
                _logger?.LogError(ex, "{Provider} sign-in failed.", _cloudAuth.ProviderDisplayName);
                return RedirectToLogin(_cloudAuth.ProviderDisplayName + " sign-in failed while exchanging the authorization code.");
            }
        }

        /// <summary>
        /// The retry cookie is HttpOnly and SameSite Lax, so it travels on top-level redirects. It
        /// is Secure only when this request is HTTPS, expires after two minutes, and is sent only
        /// to paths under the callback path.
        /// </summary>
        private CookieOptions RetryCookieOptions()
        {
            return new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                Secure = Request.IsHttps,
                MaxAge = TimeSpan.FromMinutes(2),
                Path = CallbackPath()
            };
        }

        /// <summary>
        /// All failures funnel here. The message is URL-escaped into the loginError query
        /// parameter, and a null message becomes an empty value.
        /// </summary>
        private IActionResult RedirectToLogin(string message)
        {
            return Redirect("~/Auth/UserLogin?loginError=" + Uri.EscapeDataString(message ?? ""));
        }

        /// <summary>
        /// Builds the OAuth callback from the configured public origin (<see cref="PublicOrigin"/>).
        /// </summary>
        private string ResolveRedirectUri(ICloudAuthSettings settings)
        {
            // Null settings or an unusable configured URL give null, which callers treat as the
            // signal to build the URI from the request.
            return PublicOrigin.Resolve(settings?.RedirectUri, CallbackPath());
        }

        /// <summary>
        /// Fallback for when no origin has been resolved: built from the request itself.
        /// </summary>
        private string RedirectUriFromRequest()
        {
            return $"{Request.Scheme}://{Request.Host}{CallbackPath()}";
        }

        private string CallbackPath()
        {
            // PathBase keeps the app's mount prefix, so an app mounted under /nc gets
            // /nc/cloud/auth. With no prefix the result is /cloud/auth, matching the controller
            // route.
            return $"{Request.PathBase}/cloud/auth";
        }
    }
}
