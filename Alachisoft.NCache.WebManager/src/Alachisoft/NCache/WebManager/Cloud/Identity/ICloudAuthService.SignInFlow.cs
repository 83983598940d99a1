/*
 * Contract that a cloud provider's sign-in implementation fulfils. The methods chain by type: the
 * settings from GetAuthSettingsAsync are passed back into every step, and the claims returned by
 * ValidateIdTokenAsync feed AuthorizeUserAsync and GetUserDisplayName.
 */
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.WebManager.Cloud.Identity
{
    public interface ICloudAuthService
    {
        string ProviderDisplayName { get; }

        Task<bool> IsEnabledAsync();

        Task<ICloudAuthSettings> GetAuthSettingsAsync();

        string BuildAuthorizeUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce);

        string BuildLogoutUrl(ICloudAuthSettings settings, string idTokenHint, string postLogoutRedirectUri);

        string BuildReauthenticateUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce);

        Task<JObject> ExchangeCodeForTokensAsync(ICloudAuthSettings settings, string code, string redirectUri, CancellationToken cancellationToken);

        Task<JObject> ValidateIdTokenAsync(ICloudAuthSettings settings, string idToken, string expectedNonce);

        Task<bool> AuthorizeUserAsync(ICloudAuthSettings settings, JObject idTokenClaims, string accessToken, CancellationToken cancellationToken);

        string AccessDeniedMessage { get; }

        string GetUserDisplayName(JObject claims);

        bool IsTokenValid(string idToken);
    }
}
