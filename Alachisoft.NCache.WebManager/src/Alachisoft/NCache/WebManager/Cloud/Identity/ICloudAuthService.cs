/*
 * Declares what a cloud sign-in provider supplies to the authorization-code flow in
 * CloudAuthController. That covers the settings lookup, building the authorize, re-authenticate
 * and logout URLs, and exchanging the code for a token JSON object. It also covers validating the
 * id token against a nonce, a provider-side access check and reading a display name from claims.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    /// <summary>
    /// Provider-neutral surface for the cloud OIDC sign-in flow.
    /// </summary>
    public interface ICloudAuthService
    {
        string ProviderDisplayName { get; }

        string AccessDeniedMessage { get; }

        Task<bool> IsEnabledAsync();

        Task<ICloudAuthSettings> GetAuthSettingsAsync();

        string BuildAuthorizeUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce);

        string BuildLogoutUrl(ICloudAuthSettings settings, string idTokenHint, string postLogoutRedirectUri);

        string BuildReauthenticateUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce);

        Task<JObject> ExchangeCodeForTokensAsync(ICloudAuthSettings settings, string code, string redirectUri, CancellationToken cancellationToken);

        /// <summary>
        /// CloudAuthController treats a thrown CloudAuthException as a validation failure with its
        /// own user message.
        /// </summary>
        Task<JObject> ValidateIdTokenAsync(ICloudAuthSettings settings, string idToken, string expectedNonce);

        Task<bool> AuthorizeUserAsync(ICloudAuthSettings settings, JObject idTokenClaims, string accessToken, CancellationToken cancellationToken);

        string GetUserDisplayName(JObject claims);

        bool IsTokenValid(string idToken);
    }
}
