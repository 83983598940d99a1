/*
 * Implements ICloudAuthService so that cloud sign-in reports as disabled. Settings, URLs, token
 * responses and display names come back null, checks return false and the provider display name is
 * empty. Only ValidateIdTokenAsync throws.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    /// <summary>
    /// Used where no cloud identity provider applies.
    /// </summary>
    public class NullCloudAuthService : ICloudAuthService
    {
        public string ProviderDisplayName
        {
            get { return string.Empty; }
        }

        public string AccessDeniedMessage
        {
            // CloudAuthController shows this text only when AuthorizeUserAsync returns false.
            get { return "Cloud sign-in is not available in this environment."; }
        }

        public Task<bool> IsEnabledAsync()
        {
            return Task.FromResult(false);
        }

        public Task<ICloudAuthSettings> GetAuthSettingsAsync()
        {
            // Null settings make CloudAuthController redirect to the login page before any session
            // data is changed. With the empty display name, the message there begins " sign-in is
            // not available".
            return Task.FromResult<ICloudAuthSettings>(null);
        }

        public string BuildAuthorizeUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
        {
            return null;
        }

        public string BuildLogoutUrl(ICloudAuthSettings settings, string idTokenHint, string postLogoutRedirectUri)
        {
            return null;
        }

        public string BuildReauthenticateUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
        {
            return null;
        }

        public Task<JObject> ExchangeCodeForTokensAsync(ICloudAuthSettings settings, string code, string redirectUri, CancellationToken cancellationToken)
        {
            return Task.FromResult<JObject>(null);
        }

        public Task<JObject> ValidateIdTokenAsync(ICloudAuthSettings settings, string idToken, string expectedNonce)
        {
            // Throws directly instead of returning a faulted task, so the exception appears at the
            // call itself. In CloudAuthController that call sits inside the try, and its
            // CloudAuthException handler catches it.
            throw new CloudAuthException("cloud sign-in is not configured for this environment");
        }

        public Task<bool> AuthorizeUserAsync(ICloudAuthSettings settings, JObject idTokenClaims, string accessToken, CancellationToken cancellationToken)
        {
            return Task.FromResult(false);
        }

        public string GetUserDisplayName(JObject claims)
        {
            return null;
        }

        public bool IsTokenValid(string idToken)
        {
            return false;
        }
    }
}
