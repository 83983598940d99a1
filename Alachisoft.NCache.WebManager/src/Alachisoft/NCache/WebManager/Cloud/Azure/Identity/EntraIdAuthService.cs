/*
 * Implements Entra ID sign-in for the cloud sign-in abstraction on Azure VMs. GetSettingsAsync
 * builds tenant and client settings from VM tags and configuration. The URL builders and
 * ExchangeCodeForTokensAsync drive the OpenID Connect authorization-code flow.
 * ValidateIdTokenAsync checks the returned id token's RS256 signature and claims, and
 * AuthorizeAzureRoleAsync grants access only when Azure Resource Manager lists an Owner or
 * Contributor assignment for the user. Discovery and signing-key data are fetched per authority
 * and shared across calls in a lock-guarded, expiring OidcMetadata cache. The ICloudAuthService
 * members forward to the typed methods after Require checks the settings type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alachisoft.NCache.WebManager.Cloud.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Alachisoft.NCache.WebManager.Cloud.Azure.Identity
{
    public class EntraIdAuthService : ICloudAuthService
    {
        private readonly EntraIdOptions _options;
        private readonly AzureVmTagReader _tagReader;
        private readonly ILogger<EntraIdAuthService> _logger;
        private readonly string _instance;
        private readonly string _scopes;
        private readonly string _armBaseUrl;
        private readonly string _ownerRoleDefinitionId;
        private readonly string _contributorRoleDefinitionId;
        private readonly TimeSpan _metadataLifetime;
        private readonly TimeSpan _clockSkew;

        /// <summary>
        /// One client with a 30-second timeout, shared by token, ARM and metadata requests for the
        /// life of this service.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Serializes metadata refreshes so concurrent validations trigger one fetch; _metadata is
        /// volatile so the lock-free read in GetMetadataAsync sees a fully built instance.
        /// </summary>
        private readonly SemaphoreSlim _metadataLock = new SemaphoreSlim(1, 1);
        private volatile OidcMetadata _metadata;

        public EntraIdAuthService(IOptions<EntraIdOptions> options, AzureVmTagReader tagReader,
            ILogger<EntraIdAuthService> logger)
        {
            _options = options.Value;
            _tagReader = tagReader;
            _logger = logger;
            // Trailing slashes are stripped so Authority and ARM URLs concatenate without doubled
            // slashes; null options become empty strings, which later checks treat as not
            // configured.
            _instance = (_options.Instance ?? "").Trim().TrimEnd('/');
            _scopes = (_options.Scopes ?? "").Trim();
            _armBaseUrl = (_options.ArmBaseUrl ?? "").Trim().TrimEnd('/');
            _ownerRoleDefinitionId = (_options.OwnerRoleDefinitionId ?? "").Trim();
            _contributorRoleDefinitionId = (_options.ContributorRoleDefinitionId ?? "").Trim();
            // Negative values clamp to zero. A zero lifetime makes cached metadata expire at once,
            // so it is refetched on every use; a zero skew compares exp and nbf exactly.
            _metadataLifetime = TimeSpan.FromHours(Math.Max(0, _options.MetadataLifetimeHours));
            _clockSkew = TimeSpan.FromMinutes(Math.Max(0, _options.ClockSkewMinutes));
        }

        /// <summary>
        /// Returns null, meaning sign-in is disabled, when not on Azure, when Instance or Scopes
        /// are missing, when the tag reader reports no Azure VM, or when tenant id, client id or
        /// secret cannot be resolved. The configuration checks run before any tag reader call.
        /// </summary>
        public async Task<EntraIdSettings> GetSettingsAsync()
        {
            if (!CloudInstallation.IsAzure)
            {
                return null;
            }

            if (string.IsNullOrEmpty(_instance) || string.IsNullOrEmpty(_scopes))
            {
                _logger?.LogWarning("Entra ID sign-in is disabled: AzureAd:Instance and/or AzureAd:Scopes are missing from configuration.");
                return null;
            }

            if (!await _tagReader.IsAzureVmAsync())
            {
                return null;
            }

            // For each field a VM tag value wins over the configured value; Instance and Scopes
            // come only from configuration.
            var tags = await _tagReader.GetTagsAsync();

            var settings = new EntraIdSettings
            {
                Instance = _instance,
                TenantId = TagOrFallback(tags, _options.TagKeys?.TenantId, _options.TenantId),
                ClientId = TagOrFallback(tags, _options.TagKeys?.ClientId, _options.ClientId),
                ClientSecret = TagOrFallback(tags, _options.TagKeys?.ClientSecret, _options.ClientSecret),
                RedirectUri = TagOrFallback(tags, _options.TagKeys?.RedirectUri, _options.RedirectUri),
                AuthorizationScope = TagOrFallback(tags, _options.TagKeys?.AuthorizationScope, _options.AuthorizationScope),
                Scopes = _scopes
            };

            // RedirectUri and AuthorizationScope may stay null; a null AuthorizationScope makes
            // ResolveAuthorizationScopeAsync derive the scope from the VM's location.
            if (string.IsNullOrWhiteSpace(settings.TenantId) || string.IsNullOrWhiteSpace(settings.ClientId)
                || string.IsNullOrWhiteSpace(settings.ClientSecret))
            {
                return null;
            }

            return settings;
        }

        public async Task<bool> IsEnabledAsync()
        {
            return await GetSettingsAsync() != null;
        }

        /// <summary>
        /// Every value is URL-escaped. The caller supplies state and nonce; ValidateIdTokenAsync
        /// later compares the nonce.
        /// </summary>
        public string BuildAuthorizeUrl(EntraIdSettings settings, string redirectUri, string state, string nonce)
        {
            return settings.Authority
                + "/oauth2/v2.0/authorize"
                + "?client_id=" + Uri.EscapeDataString(settings.ClientId)
                + "&response_type=code"
                + "&response_mode=query"
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(settings.Scopes)
                + "&state=" + Uri.EscapeDataString(state)
                + "&nonce=" + Uri.EscapeDataString(nonce);
        }

        public string BuildLogoutUrl(EntraIdSettings settings, string idTokenHint, string postLogoutRedirectUri)
        {
            string url = settings.Authority + "/oauth2/v2.0/logout";

            // Tracks whether '?' has been used. With no hint but a redirect the result ends in
            // "/logout?post_logout_redirect_uri=..."; with neither, it is the bare logout
            // endpoint.
            string separator = "?";

            if (!string.IsNullOrEmpty(idTokenHint))
            {
                url += separator + "id_token_hint=" + Uri.EscapeDataString(idTokenHint);
                separator = "&";
            }

            if (!string.IsNullOrEmpty(postLogoutRedirectUri))
            {
                url += separator + "post_logout_redirect_uri=" + Uri.EscapeDataString(postLogoutRedirectUri);
            }

            return url;
        }

        /// <summary>
        /// Posts the form-encoded code exchange. A non-success status is logged with its body and
        /// returns null; on success the whole response body is parsed and returned.
        /// </summary>
        public async Task<JObject> ExchangeCodeForTokensAsync(EntraIdSettings settings, string code, string redirectUri,
            CancellationToken cancellationToken)
        {
            string tokenEndpoint = settings.Authority + "/oauth2/v2.0/token";

            var form = new Dictionary<string, string>
            {
                ["client_id"] = settings.ClientId,
                ["client_secret"] = settings.ClientSecret,
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["scope"] = settings.Scopes
            };

            using (var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint))
            {
                request.Content = new FormUrlEncodedContent(form);

                using (var response = await _httpClient.SendAsync(request, cancellationToken))
                {
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger?.LogError("Entra ID token endpoint returned {StatusCode}: {Body}", (int)response.StatusCode, body);
                        return null;
                    }

                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// Checks run in order: shape, decoding, algorithm, key lookup and signature, then exp,
        /// nbf, audience, tenant, issuer and nonce. The first failure throws EntraIdAuthException;
        /// success returns the payload claims.
        /// </summary>
        public async Task<JObject> ValidateIdTokenAsync(EntraIdSettings settings, string idToken, string expectedNonce)
        {
            string[] parts = (idToken ?? "").Split('.');

            if (parts.Length != 3)
            {
                throw new EntraIdAuthException("the id_token is not a valid JWT");
            }

            JObject header;
            JObject payload;
            byte[] signature;

            // Bad base64url, a segment length that leaves remainder 1 when divided by 4, or
            // non-JSON text all become the same exception.
            try
            {
                header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
                payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                signature = Base64UrlDecode(parts[2]);
            }
            catch (Exception)
            {
                throw new EntraIdAuthException("the id_token could not be decoded");
            }

            // Only RS256 is accepted, compared ordinally, so any other algorithm is rejected
            // before any key lookup.
            string algorithm = (string)header["alg"];

            if (!string.Equals(algorithm, "RS256", StringComparison.Ordinal))
            {
                throw new EntraIdAuthException($"unexpected token signing algorithm '{algorithm}'");
            }

            string kid = (string)header["kid"];

            if (string.IsNullOrEmpty(kid))
            {
                throw new EntraIdAuthException("the id_token has no signing key id");
            }

            JObject signingKey = await FindSigningKeyAsync(settings, kid);

            if (signingKey == null)
            {
                throw new EntraIdAuthException("the token signing key was not found in the tenant's key set");
            }

            // The signature covers the header and payload segments exactly as sent, so the
            // original base64url text is joined again rather than the parsed JSON being
            // reserialized.
            byte[] signedContent = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);

            using (RSA rsa = RSA.Create())
            {
                // The public key is rebuilt from the JWK's base64url modulus (n) and exponent (e).
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Base64UrlDecode((string)signingKey["n"]),
                    Exponent = Base64UrlDecode((string)signingKey["e"])
                });

                if (!rsa.VerifyData(signedContent, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new EntraIdAuthException("the id_token signature is invalid");
                }
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;

            // exp is required. For example, with exp at 12:00:00 and a 5-minute skew, the token is
            // accepted until 12:05:00. nbf is optional and gets the same allowance in the other
            // direction.
            long? exp = (long?)payload["exp"];

            if (exp == null || now > DateTimeOffset.FromUnixTimeSeconds(exp.Value) + _clockSkew)
            {
                throw new EntraIdAuthException("the id_token has expired");
            }

            long? nbf = (long?)payload["nbf"];

            if (nbf != null && now < DateTimeOffset.FromUnixTimeSeconds(nbf.Value) - _clockSkew)
            {
                throw new EntraIdAuthException("the id_token is not valid yet");
            }

            // aud may be a single string or an array; either way it must equal the client id,
            // ignoring case.
            JToken audience = payload["aud"];

            bool audienceMatches;

            if (audience is JArray audiences)
            {
                audienceMatches = audiences.Any(a => string.Equals((string)a, settings.ClientId, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                audienceMatches = string.Equals((string)audience, settings.ClientId, StringComparison.OrdinalIgnoreCase);
            }

            if (!audienceMatches)
            {
                throw new EntraIdAuthException("the id_token was issued for a different application");
            }

            string tid = (string)payload["tid"];

            // The tenant is compared only when the configured TenantId parses as a GUID; any other
            // value skips this check and leaves it to the issuer comparison.
            if (Guid.TryParse(settings.TenantId, out _)
                && !string.Equals(tid, settings.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                throw new EntraIdAuthException("the id_token was issued by a different tenant");
            }

            JObject discovery = await GetDiscoveryDocumentAsync(settings);

            // A "{tenantid}" placeholder in the discovery issuer is filled with the token's tid
            // before comparison. Trailing slashes and case are ignored.
            string trustedIssuer = ((string)discovery["issuer"] ?? "").Replace("{tenantid}", tid ?? "");

            string issuer = (string)payload["iss"];

            if (string.IsNullOrEmpty(issuer) || string.IsNullOrEmpty(trustedIssuer)
                || !string.Equals(issuer.TrimEnd('/'), trustedIssuer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                throw new EntraIdAuthException("the id_token issuer is not trusted");
            }

            // The nonce is compared, ordinally, only when the caller supplies one.
            if (!string.IsNullOrEmpty(expectedNonce) && !string.Equals((string)payload["nonce"], expectedNonce, StringComparison.Ordinal))
            {
                throw new EntraIdAuthException("the id_token nonce does not match this sign-in attempt");
            }

            return payload;
        }

        /// <summary>
        /// Returns true only when a role assignment at the resolved scope for this user has a role
        /// definition ending in the Owner or Contributor id. Missing inputs, missing configuration,
        /// an unresolved scope, ARM errors and exceptions all return false.
        /// </summary>
        public async Task<bool> AuthorizeAzureRoleAsync(EntraIdSettings settings, string armAccessToken, string userObjectId,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(armAccessToken) || string.IsNullOrEmpty(userObjectId))
            {
                _logger?.LogWarning("Azure role check impossible: missing ARM access token or user object id.");
                return false;
            }

            if (string.IsNullOrEmpty(_armBaseUrl) || string.IsNullOrEmpty(_ownerRoleDefinitionId)
                || string.IsNullOrEmpty(_contributorRoleDefinitionId))
            {
                _logger?.LogWarning("Azure role check impossible: AzureAd:ArmBaseUrl, AzureAd:OwnerRoleDefinitionId "
                    + "or AzureAd:ContributorRoleDefinitionId is missing from configuration.");
                return false;
            }

            try
            {
                string scope = await ResolveAuthorizationScopeAsync(settings, armAccessToken, cancellationToken);

                if (string.IsNullOrEmpty(scope))
                {
                    _logger?.LogWarning("Azure role check impossible: no authorization scope could be resolved.");
                    return false;
                }

                // For example, with object id X the filter text is atScope() and assignedTo('X'),
                // escaped as a single query value.
                string filter = Uri.EscapeDataString($"atScope() and assignedTo('{userObjectId}')");
                // The scope always starts with "/", so it appends directly to the base URL.
                string requestUrl = $"{_armBaseUrl}{scope}/providers/Microsoft.Authorization/roleAssignments"
                    + $"?api-version=2022-04-01&$filter={filter}";

                JObject result = await ArmGetAsync(requestUrl, armAccessToken, cancellationToken);

                // A null result from a failed ARM call, or a missing value array, falls through to
                // denial.
                if (result?["value"] is JArray assignments)
                {
                    foreach (var assignment in assignments.OfType<JObject>())
                    {
                        string roleDefinitionId = (string)assignment["properties"]?["roleDefinitionId"] ?? "";

                        // ARM returns the role definition as a full resource path, while the
                        // options hold only its trailing id, so a suffix match is used.
                        if (roleDefinitionId.EndsWith(_ownerRoleDefinitionId, StringComparison.OrdinalIgnoreCase)
                            || roleDefinitionId.EndsWith(_contributorRoleDefinitionId, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger?.LogInformation("Azure role check passed on scope {Scope}.", scope);
                            return true;
                        }
                    }
                }

                _logger?.LogWarning("Azure role check failed: user has no Owner/Contributor assignment on {Scope}.", scope);
                return false;
            }
            catch (Exception exception)
            {
                _logger?.LogError(exception, "Azure role check failed with an error; denying access.");
                return false;
            }
        }

        /// <summary>
        /// A configured AuthorizationScope wins and gets a leading slash if needed
        /// ("subscriptions/x" becomes "/subscriptions/x"). Otherwise the VM's resource group is
        /// used, or the resource named in that group's managedBy when that is set.
        /// </summary>
        private async Task<string> ResolveAuthorizationScopeAsync(EntraIdSettings settings, string armAccessToken,
            CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(settings.AuthorizationScope))
            {
                string configured = settings.AuthorizationScope.Trim();

                return configured.StartsWith("/") ? configured : "/" + configured;
            }

            var coordinates = await _tagReader.GetCoordinatesAsync();

            if (coordinates == null)
            {
                return null;
            }

            string resourceGroupScope = $"/subscriptions/{coordinates.SubscriptionId}/resourceGroups/{coordinates.ResourceGroupName}";

            JObject resourceGroup = await ArmGetAsync(
                $"{_armBaseUrl}{resourceGroupScope}?api-version=2021-04-01", armAccessToken, cancellationToken);

            // resourceGroup is null when the ARM call failed, which also falls back to the
            // resource group scope.
            string managedBy = (string)resourceGroup?["managedBy"];

            return !string.IsNullOrEmpty(managedBy) ? managedBy : resourceGroupScope;
        }

        /// <summary>
        /// A non-success status returns null with a warning; a body that is not JSON throws, which
        /// AuthorizeAzureRoleAsync catches.
        /// </summary>
        private async Task<JObject> ArmGetAsync(string url, string accessToken, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                using (var response = await _httpClient.SendAsync(request, cancellationToken))
                {
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        _logger?.LogWarning("ARM request {Url} returned {StatusCode}.", url, (int)response.StatusCode);
                        return null;
                    }

                    return JObject.Parse(body);
                }
            }
        }

        /// <summary>
        /// Splits the token, decodes only the payload and compares exp with the current time with
        /// no skew allowance; any parsing failure returns false.
        /// </summary>
        public static bool IsSessionTokenValid(string idToken)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                return false;
            }

            try
            {
                string[] parts = idToken.Split('.');

                if (parts.Length != 3)
                {
                    return false;
                }

                JObject payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));

                long? exp = (long?)payload["exp"];

                return exp != null && DateTimeOffset.UtcNow < DateTimeOffset.FromUnixTimeSeconds(exp.Value);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the first non-blank claim in this order and returns null when all are blank.
        /// </summary>
        public static string GetUserName(JObject claims)
        {
            return FirstNonEmpty(
                (string)claims["preferred_username"],
                (string)claims["email"],
                (string)claims["upn"],
                (string)claims["name"],
                (string)claims["oid"]);
        }

        #region ICloudAuthService

        public string ProviderDisplayName
        {
            get { return "Microsoft"; }
        }

        public string AccessDeniedMessage
        {
            get { return "Access denied. Your account needs the Owner or Contributor role on the Azure Managed Application to use NCache Management Center."; }
        }

        public async Task<ICloudAuthSettings> GetAuthSettingsAsync()
        {
            return await GetSettingsAsync();
        }

        public string BuildAuthorizeUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
        {
            return BuildAuthorizeUrl(Require(settings), redirectUri, state, nonce);
        }

        public string BuildLogoutUrl(ICloudAuthSettings settings, string idTokenHint, string postLogoutRedirectUri)
        {
            return BuildLogoutUrl(Require(settings), idTokenHint, postLogoutRedirectUri);
        }

        /// <summary>
        /// Appending works because BuildAuthorizeUrl always ends in a query string; prompt=login
        /// asks the user to enter credentials again.
        /// </summary>
        public string BuildReauthenticateUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
        {
            return BuildAuthorizeUrl(Require(settings), redirectUri, state, nonce) + "&prompt=login";
        }

        public async Task<JObject> ExchangeCodeForTokensAsync(ICloudAuthSettings settings, string code,
            string redirectUri, CancellationToken cancellationToken)
        {
            return await ExchangeCodeForTokensAsync(Require(settings), code, redirectUri, cancellationToken);
        }

        public async Task<JObject> ValidateIdTokenAsync(ICloudAuthSettings settings, string idToken, string expectedNonce)
        {
            return await ValidateIdTokenAsync(Require(settings), idToken, expectedNonce);
        }

        // In the Managed Application, access is gated on the user holding an Owner/Contributor role
        // on the deployment. The object id of the user comes from the id token, the ARM token is
        // the "access token" obtained together with the id token.
        public async Task<bool> AuthorizeUserAsync(ICloudAuthSettings settings, JObject idTokenClaims, string accessToken,
            CancellationToken cancellationToken)
        {
            // Null claims or a missing oid give null, which AuthorizeAzureRoleAsync rejects.
            string userObjectId = (string)idTokenClaims?["oid"];

            return await AuthorizeAzureRoleAsync(Require(settings), accessToken, userObjectId, cancellationToken);
        }

        public string GetUserDisplayName(JObject claims)
        {
            return claims != null ? GetUserName(claims) : null;
        }

        public bool IsTokenValid(string idToken)
        {
            return IsSessionTokenValid(idToken);
        }

        /// <summary>
        /// The interface methods take ICloudAuthSettings; settings of any other type throw instead
        /// of being partly read.
        /// </summary>
        private static EntraIdSettings Require(ICloudAuthSettings settings)
        {
            if (settings is EntraIdSettings entraIdSettings)
            {
                return entraIdSettings;
            }

            throw new EntraIdAuthException("Entra ID sign-in was called with settings from a different cloud provider");
        }

        #endregion

        #region OpenID Connect metadata

        private async Task<JObject> GetDiscoveryDocumentAsync(EntraIdSettings settings)
        {
            OidcMetadata metadata = await GetMetadataAsync(settings);

            return metadata.Discovery;
        }

        /// <summary>
        /// Looks up kid in the cached key set. A miss, or a key set without a "keys" array, repeats
        /// the lookup once with forceRefresh; the second call returns null on a miss.
        /// </summary>
        private async Task<JObject> FindSigningKeyAsync(EntraIdSettings settings, string kid, bool retried = false)
        {
            OidcMetadata metadata = await GetMetadataAsync(settings, forceRefresh: retried);

            var keys = metadata.Jwks?["keys"] as JArray;

            if (keys != null)
            {
                foreach (var key in keys.OfType<JObject>())
                {
                    if (string.Equals((string)key["kid"], kid, StringComparison.Ordinal))
                    {
                        return key;
                    }
                }
            }

            // The tenant may have rotated its signing keys; retry once with a fresh key set.
            return retried ? null : await FindSigningKeyAsync(settings, kid, retried: true);
        }

        /// <summary>
        /// Double-checked caching: a lock-free read first, then a second check under the lock, so a
        /// caller that waited reuses metadata another caller just fetched. forceRefresh skips both
        /// checks. Discovery is fetched first because it supplies jwks_uri. A failed fetch throws
        /// and leaves the previous cache in place.
        /// </summary>
        private async Task<OidcMetadata> GetMetadataAsync(EntraIdSettings settings, bool forceRefresh = false)
        {
            string authority = settings.Authority;

            OidcMetadata cached = _metadata;

            if (!forceRefresh && cached != null && cached.IsValidFor(authority))
            {
                return cached;
            }

            await _metadataLock.WaitAsync();

            try
            {
                cached = _metadata;

                if (!forceRefresh && cached != null && cached.IsValidFor(authority))
                {
                    return cached;
                }

                JObject discovery = await GetJsonAsync(authority + "/v2.0/.well-known/openid-configuration");

                string jwksUri = (string)discovery["jwks_uri"];

                if (string.IsNullOrEmpty(jwksUri))
                {
                    throw new EntraIdAuthException("the tenant's OpenID discovery document has no jwks_uri");
                }

                JObject jwks = await GetJsonAsync(jwksUri);

                cached = new OidcMetadata(authority, discovery, jwks, _metadataLifetime);
                _metadata = cached;

                return cached;
            }
            finally
            {
                // Released in finally so a failed fetch cannot leave later callers waiting
                // forever.
                _metadataLock.Release();
            }
        }

        private async Task<JObject> GetJsonAsync(string url)
        {
            using (var response = await _httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();

                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Holds one authority's metadata and its expiry; a different authority or an expired entry
        /// counts as a cache miss.
        /// </summary>
        private sealed class OidcMetadata
        {
            private readonly string _authority;
            private readonly DateTime _expiresUtc;

            public OidcMetadata(string authority, JObject discovery, JObject jwks, TimeSpan lifetime)
            {
                _authority = authority;
                Discovery = discovery;
                Jwks = jwks;
                _expiresUtc = DateTime.UtcNow.Add(lifetime);
            }

            public JObject Discovery { get; }
            public JObject Jwks { get; }

            public bool IsValidFor(string authority)
            {
                return string.Equals(_authority, authority, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow < _expiresUtc;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A tag is used only if its key is configured, present and non-blank. For example, tag "
        /// abc " gives "abc". Otherwise the trimmed fallback is used, or null when the fallback is
        /// blank.
        /// </summary>
        private static string TagOrFallback(IReadOnlyDictionary<string, string> tags, string tagKey, string fallback)
        {
            if (!string.IsNullOrEmpty(tagKey) && tags.TryGetValue(tagKey, out string value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// Maps base64url to standard base64 and restores padding, e.g. "AQ" becomes "AQ==". A
        /// length that leaves remainder 1 when divided by 4 is left as is and
        /// Convert.FromBase64String throws.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            string base64 = (input ?? "").Replace('-', '+').Replace('_', '/');

            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;

                case 3:
                    base64 += "=";
                    break;
            }

            return Convert.FromBase64String(base64);
        }

        #endregion
    }
}
