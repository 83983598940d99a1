/*
 * Implements Cognito sign-in through the OAuth authorization-code flow for a web manager running
 * on an EC2 instance. GetSettingsAsync merges EC2 instance tags with the Cognito configuration
 * section and returns null when sign-in cannot work. The resulting CognitoSettings object is
 * passed to the URL builders, the token exchange, ID token validation and the group check.
 * Validation checks the RS256 signature against the user pool's published keys, which are fetched
 * with the OpenID discovery document and cached in one shared slot guarded by a semaphore. Each
 * ICloudAuthSettings overload only casts its argument and forwards to the Cognito-typed method.
 */
using Alachisoft.NCache.WebManager.Cloud.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.WebManager.Cloud.AWS.Identity
{
    public class CognitoAuthService : ICloudAuthService
    {
        /// <summary>
        /// Claim read for group names when the GroupsClaim option is blank or missing.
        /// </summary>
        private const string DefaultGroupsClaim = "cognito:groups";
        private readonly CognitoOptions _options;
        private readonly AwsInstanceTagReader _tagReader;
        private readonly ILogger<CognitoAuthService> _logger;
        /// <summary>
        /// Trimmed scope string; when it is empty GetSettingsAsync disables sign-in, otherwise it
        /// is sent as the scope in the authorize and reauthenticate URLs.
        /// </summary>
        private readonly string _scopes;
        private readonly string _groupsClaim;
        /// <summary>
        /// Zero, the floor after clamping negative values, makes each cached metadata entry expire
        /// at once, so every lookup fetches again.
        /// </summary>
        private readonly TimeSpan _metadataLifetime;
        /// <summary>
        /// Tolerance applied on both sides, to the exp and nbf checks in ValidateIdTokenAsync.
        /// </summary>
        private readonly TimeSpan _clockSkew;

        /// <summary>
        /// Shared by the token exchange and the metadata fetches; each request is cut off after 30
        /// seconds.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Admits one metadata refresh at a time, so concurrent validations on an empty or expired
        /// cache do not each fetch.
        /// </summary>
        private readonly SemaphoreSlim _metadataLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Single cache slot for the discovery and key-set documents; volatile so the lock-free
        /// read in GetMetadataAsync sees the latest assignment.
        /// </summary>
        private volatile OidcMetadata _metadata;

        /// <summary>
        /// Immutable snapshot of the discovery document and key set for one authority, with an
        /// absolute expiry fixed when it is created.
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

            /// <summary>
            /// True only for the same authority, compared case-insensitively, and before expiry; a
            /// different user pool or region counts as a miss and causes a refetch.
            /// </summary>
            public bool IsValidFor(string authority)
            {
                return string.Equals(_authority, authority, StringComparison.OrdinalIgnoreCase)
                       && DateTime.UtcNow < _expiresUtc;
            }
        }

        /// <summary>
        /// Normalizes options once: negative lifetime or skew values become zero, and a blank
        /// groups claim falls back to the default.
        /// </summary>
        public CognitoAuthService(IOptions<CognitoOptions> options, AwsInstanceTagReader tagReader, ILogger<CognitoAuthService> logger)
        {
            _options = options.Value;
            _tagReader = tagReader;
            _logger = logger;
            _scopes = (_options.Scopes ?? "").Trim();
            _groupsClaim = string.IsNullOrWhiteSpace(_options.GroupsClaim) ? DefaultGroupsClaim : _options.GroupsClaim.Trim();
            _metadataLifetime = TimeSpan.FromHours(Math.Max(0, _options.MetadataLifetimeHours));
            _clockSkew = TimeSpan.FromMinutes(Math.Max(0, _options.ClockSkewMinutes));
        }

        public string ProviderDisplayName => "AWS";

        public string AccessDeniedMessage =>
            "Access denied. Your account is not a member of the Cognito group that manages this environment. Ask your administrator to add you to it.";

        /// <summary>
        /// Resolves the settings again on every call and returns null when the host is not AWS,
        /// scopes are missing, the host is not an EC2 instance or a required value is unresolved;
        /// the missing-scopes and missing-value cases are logged. Every value except Scopes comes
        /// from an instance tag when its tag key is set and the tag is non-blank, otherwise from
        /// configuration.
        /// </summary>
        public async Task<CognitoSettings> GetSettingsAsync()
        {
            if (!CloudInstallation.IsAws)
                return null;
            if (string.IsNullOrEmpty(_scopes))
            {
                _logger?.LogWarning("Cognito sign-in is disabled: Cognito:Scopes is missing from configuration.");
                return null;
            }
            if (!await _tagReader.IsEc2InstanceAsync())
                return null;

            var tags = await _tagReader.GetTagsAsync();
            var keys = _options.TagKeys;

            // Region has a third source: when neither tag nor configuration gives one, the region
            // from the tag reader's coordinates is used; null coordinates leave it null, which
            // fails the check below.
            var region = TagOrFallback(tags, keys?.Region, _options.Region);
            if (string.IsNullOrWhiteSpace(region))
                region = (await _tagReader.GetCoordinatesAsync())?.Region;

            var settings = new CognitoSettings
            {
                Region = region,
                UserPoolId = TagOrFallback(tags, keys?.UserPoolId, _options.UserPoolId),
                Domain = TagOrFallback(tags, keys?.Domain, _options.Domain),
                ClientId = TagOrFallback(tags, keys?.ClientId, _options.ClientId),
                ClientSecret = TagOrFallback(tags, keys?.ClientSecret, _options.ClientSecret),
                RedirectUri = TagOrFallback(tags, keys?.RedirectUri, _options.RedirectUri),
                RequiredGroup = TagOrFallback(tags, keys?.RequiredGroup, _options.RequiredGroup),
                Scopes = _scopes
            };

            // RedirectUri and RequiredGroup may stay null here; a missing RequiredGroup lets
            // sign-in start but makes AuthorizeGroupAsync deny every user.
            if (string.IsNullOrWhiteSpace(settings.Region) ||
                string.IsNullOrWhiteSpace(settings.UserPoolId) ||
                string.IsNullOrWhiteSpace(settings.Domain) ||
                string.IsNullOrWhiteSpace(settings.ClientId) ||
                string.IsNullOrWhiteSpace(settings.ClientSecret))
            {
                // Logs only whether each value is present, never the values themselves, so the
                // client secret does not reach the log.
                _logger?.LogWarning(
                    "Cognito sign-in is disabled: one or more required values are missing. Resolved region={HasRegion}, userPoolId={HasPool}, domain={HasDomain}, clientId={HasClient}, clientSecret={HasSecret}. Set the corresponding EC2 instance tags or the \"Cognito\" configuration section.",
                    !string.IsNullOrWhiteSpace(settings.Region),
                    !string.IsNullOrWhiteSpace(settings.UserPoolId),
                    !string.IsNullOrWhiteSpace(settings.Domain),
                    !string.IsNullOrWhiteSpace(settings.ClientId),
                    !string.IsNullOrWhiteSpace(settings.ClientSecret));
                return null;
            }

            return settings;
        }

        /// <summary>
        /// Runs the full resolution, including the tag lookups, only to test the result for null.
        /// </summary>
        public async Task<bool> IsEnabledAsync() => (await GetSettingsAsync()) != null;

        public async Task<ICloudAuthSettings> GetAuthSettingsAsync() => await GetSettingsAsync();

        /// <summary>
        /// Builds the authorize endpoint URL for the code flow with every value percent-encoded;
        /// the nonce sent here is what ValidateIdTokenAsync later expects to find in the token.
        /// </summary>
        public string BuildAuthorizeUrl(CognitoSettings settings, string redirectUri, string state, string nonce)
        {
            return settings.DomainBaseUrl + "/oauth2/authorize"
                + "?client_id=" + Uri.EscapeDataString(settings.ClientId)
                + "&response_type=code"
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(settings.Scopes)
                + "&state=" + Uri.EscapeDataString(state)
                + "&nonce=" + Uri.EscapeDataString(nonce);
        }

        public string BuildAuthorizeUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
            => BuildAuthorizeUrl(Require(settings), redirectUri, state, nonce);

        /// <summary>
        /// logout_uri is added only when a post-logout target is given; otherwise the URL carries
        /// only the client id.
        /// </summary>
        public string BuildLogoutUrl(CognitoSettings settings, string postLogoutRedirectUri)
        {
            var url = settings.DomainBaseUrl + "/logout"
                      + "?client_id=" + Uri.EscapeDataString(settings.ClientId);
            if (!string.IsNullOrEmpty(postLogoutRedirectUri))
                url += "&logout_uri=" + Uri.EscapeDataString(postLogoutRedirectUri);
            return url;
        }

        /// <summary>
        /// idTokenHint is not passed on; only the post-logout target is used.
        /// </summary>
        public string BuildLogoutUrl(ICloudAuthSettings settings, string idTokenHint, string postLogoutRedirectUri)
            => BuildLogoutUrl(Require(settings), postLogoutRedirectUri);

        /// <summary>
        /// Carries the same query parameters as BuildAuthorizeUrl but aims them at the logout
        /// endpoint rather than the authorize endpoint.
        /// </summary>
        public string BuildReauthenticateUrl(CognitoSettings settings, string redirectUri, string state, string nonce)
        {
            return settings.DomainBaseUrl + "/logout"
                + "?client_id=" + Uri.EscapeDataString(settings.ClientId)
                + "&response_type=code"
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(settings.Scopes)
                + "&state=" + Uri.EscapeDataString(state)
                + "&nonce=" + Uri.EscapeDataString(nonce);
        }

        public string BuildReauthenticateUrl(ICloudAuthSettings settings, string redirectUri, string state, string nonce)
            => BuildReauthenticateUrl(Require(settings), redirectUri, state, nonce);

        /// <summary>
        /// Trades an authorization code for the token response, authenticating the client with HTTP
        /// Basic credentials built from the client id and secret. A non-success status is logged
        /// with its body and returns null; a success body that is not a JSON object makes
        /// JObject.Parse throw. The redirectUri must match the one sent in the authorize request,
        /// as OAuth requires.
        /// </summary>
        public async Task<JObject> ExchangeCodeForTokensAsync(CognitoSettings settings, string code, string redirectUri, CancellationToken cancellationToken)
        {
            var tokenUrl = settings.DomainBaseUrl + "/oauth2/token";
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = settings.ClientId,
                ["code"] = code,
                ["redirect_uri"] = redirectUri
            };

            using (var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl))
            {
                request.Content = new FormUrlEncodedContent(form);
                // Example: client id "abc" and secret "xyz" are joined as "abc:xyz", UTF-8
                // encoded, then base64 encoded into the header value.
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.ClientId + ":" + settings.ClientSecret));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);

                using (var response = await _httpClient.SendAsync(request, cancellationToken))
                {
                    // The body is read before the status check so that a failure can be logged
                    // together with it.
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger?.LogError("Cognito token endpoint returned {StatusCode}: {Body}", (int)response.StatusCode, body);
                        return null;
                    }
                    return JObject.Parse(body);
                }
            }
        }

        public async Task<JObject> ExchangeCodeForTokensAsync(ICloudAuthSettings settings, string code, string redirectUri, CancellationToken cancellationToken)
            => await ExchangeCodeForTokensAsync(Require(settings), code, redirectUri, cancellationToken);

        /// <summary>
        /// Validates an ID token and returns its payload claims, throwing CloudAuthException at the
        /// first failed check. The checks run in this order: three-part structure, decoding, RS256
        /// header, key id, key lookup, signature, expiry, not-before, token_use, audience, issuer,
        /// then the nonce when one is expected. No claim is checked until the signature has been
        /// verified.
        /// </summary>
        public async Task<JObject> ValidateIdTokenAsync(CognitoSettings settings, string idToken, string expectedNonce)
        {
            var parts = (idToken ?? "").Split('.');
            if (parts.Length != 3)
                throw new CloudAuthException("the id_token is not a valid JWT");

            JObject header;
            JObject payload;
            byte[] signature;
            try
            {
                // Any decoding failure, whether bad base64 or text that is not JSON, is reported
                // as the same CloudAuthException.
                header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
                payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                signature = Base64UrlDecode(parts[2]);
            }
            catch (Exception)
            {
                throw new CloudAuthException("the id_token could not be decoded");
            }

            // Only RS256 is accepted, so a token with any other algorithm, including none, fails
            // before a key is looked up.
            var alg = (string)header["alg"];
            if (!string.Equals(alg, "RS256", StringComparison.Ordinal))
                throw new CloudAuthException("unexpected token signing algorithm '" + alg + "'");

            var kid = (string)header["kid"];
            if (string.IsNullOrEmpty(kid))
                throw new CloudAuthException("the id_token has no signing key id");

            // May force one refresh of the key set when the kid is not in the cached set.
            var key = await FindSigningKeyAsync(settings, kid);
            if (key == null)
                throw new CloudAuthException("the token signing key was not found in the user pool's key set");

            // The signature covers the first two segments exactly as they appear in the token, not
            // re-serialized JSON.
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            using (var rsa = RSA.Create())
            {
                // Builds the public key from the JWK modulus n and exponent e, both
                // base64url-encoded.
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Base64UrlDecode((string)key["n"]),
                    Exponent = Base64UrlDecode((string)key["e"])
                });
                if (!rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CloudAuthException("the id_token signature is invalid");
            }

            var now = DateTimeOffset.UtcNow;

            var exp = (long?)payload["exp"];
            // Example: exp 1000 with a 5-minute skew is accepted until Unix time 1300; a payload
            // without exp is always rejected.
            if (!exp.HasValue || now > DateTimeOffset.FromUnixTimeSeconds(exp.Value) + _clockSkew)
                throw new CloudAuthException("the id_token has expired");

            // nbf is optional; when it is present the token is accepted from nbf minus the skew.
            var nbf = (long?)payload["nbf"];
            if (nbf.HasValue && now < DateTimeOffset.FromUnixTimeSeconds(nbf.Value) - _clockSkew)
                throw new CloudAuthException("the id_token is not valid yet");

            // Rejects any token whose token_use is not "id", such as a Cognito access token signed
            // with the same key set.
            var tokenUse = (string)payload["token_use"];
            if (!string.Equals(tokenUse, "id", StringComparison.Ordinal))
                throw new CloudAuthException("the token is not an id_token (token_use '" + tokenUse + "')");

            // aud may be a single string or an array; the client id must match it, or one of its
            // entries, exactly (ordinal comparison).
            var audToken = payload["aud"];
            var validAudience = audToken is JArray audArray
                ? audArray.Any(a => string.Equals((string)a, settings.ClientId, StringComparison.Ordinal))
                : string.Equals((string)audToken, settings.ClientId, StringComparison.Ordinal);
            if (!validAudience)
                throw new CloudAuthException("the id_token was issued for a different application");

            // The expected issuer is the discovery document's issuer, falling back to the computed
            // Authority; trailing slashes are ignored and the comparison is case-insensitive.
            var discovery = await GetDiscoveryDocumentAsync(settings);
            var expectedIssuer = (string)discovery["issuer"] ?? settings.Authority;
            var issuer = (string)payload["iss"];
            if (string.IsNullOrEmpty(issuer) || string.IsNullOrEmpty(expectedIssuer)
                || !string.Equals(issuer.TrimEnd('/'), expectedIssuer.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                throw new CloudAuthException("the id_token issuer is not trusted");

            // The nonce is compared only when the caller passes one, so an empty expectedNonce
            // skips this check.
            if (!string.IsNullOrEmpty(expectedNonce) && !string.Equals((string)payload["nonce"], expectedNonce, StringComparison.Ordinal))
                throw new CloudAuthException("the id_token nonce does not match this sign-in attempt");

            return payload;
        }

        public async Task<JObject> ValidateIdTokenAsync(ICloudAuthSettings settings, string idToken, string expectedNonce)
            => await ValidateIdTokenAsync(Require(settings), idToken, expectedNonce);

        /// <summary>
        /// Grants access when the groups claim contains the configured required group, compared
        /// case-insensitively after trimming. Null arguments or a blank required group deny access,
        /// and the returned task is always already completed.
        /// </summary>
        public Task<bool> AuthorizeGroupAsync(CognitoSettings settings, JObject idTokenClaims)
        {
            if (settings == null || idTokenClaims == null)
                return Task.FromResult(false);

            if (string.IsNullOrWhiteSpace(settings.RequiredGroup))
            {
                _logger?.LogWarning(
                    "Cognito group check impossible: no required group is configured. Set the {TagKey} EC2 instance tag (or Cognito:RequiredGroup) to this environment's Cognito group name.",
                    _options.TagKeys?.RequiredGroup ?? "required-group");
                return Task.FromResult(false);
            }

            var groups = ReadGroups(idTokenClaims);
            var required = settings.RequiredGroup.Trim();
            if (groups.Any(g => string.Equals(g, required, StringComparison.OrdinalIgnoreCase)))
            {
                _logger?.LogInformation("Cognito group check passed for group {Group}.", required);
                return Task.FromResult(true);
            }

            _logger?.LogWarning("Cognito group check failed: the user is a member of [{Groups}] but this environment requires {Required}.",
                string.Join(", ", groups), required);
            return Task.FromResult(false);
        }

        /// <summary>
        /// accessToken and cancellationToken are not used; only the ID token claims decide.
        /// </summary>
        public async Task<bool> AuthorizeUserAsync(ICloudAuthSettings settings, JObject idTokenClaims, string accessToken, CancellationToken cancellationToken)
            => await AuthorizeGroupAsync(Require(settings), idTokenClaims);

        /// <summary>
        /// Reads the groups claim as either an array of names or a single string, dropping blank
        /// entries and trimming the rest; for example ["admins", " ops ", ""] gives admins and ops.
        /// A missing claim gives an empty list, which denies access.
        /// </summary>
        private List<string> ReadGroups(JObject claims)
        {
            var groups = new List<string>();
            var value = claims[_groupsClaim];
            if (value == null)
                return groups;

            if (value is JArray array)
            {
                foreach (var token in array)
                {
                    var str = (string)token;
                    if (!string.IsNullOrWhiteSpace(str))
                        groups.Add(str.Trim());
                }
            }
            else
            {
                var str = (string)value;
                if (!string.IsNullOrWhiteSpace(str))
                    groups.Add(str.Trim());
            }
            return groups;
        }

        /// <summary>
        /// Checks only that the token has three parts and an unexpired exp claim in its payload,
        /// with no signature check and no clock skew. Any parse or decode error returns false
        /// instead of throwing.
        /// </summary>
        public static bool IsSessionTokenValid(string idToken)
        {
            if (string.IsNullOrEmpty(idToken))
                return false;
            try
            {
                var parts = idToken.Split('.');
                if (parts.Length != 3)
                    return false;
                var payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                var exp = (long?)payload["exp"];
                return exp.HasValue && DateTimeOffset.UtcNow < DateTimeOffset.FromUnixTimeSeconds(exp.Value);
            }
            catch (Exception) { return false; }
        }

        public bool IsTokenValid(string idToken) => IsSessionTokenValid(idToken);

        /// <summary>
        /// Picks the first non-blank value of cognito:username, preferred_username, email, name and
        /// sub, or null when all are blank or missing; claims must not be null.
        /// </summary>
        public static string GetUserName(JObject claims)
            => FirstNonEmpty((string)claims["cognito:username"], (string)claims["preferred_username"],
                (string)claims["email"], (string)claims["name"], (string)claims["sub"]);

        public string GetUserDisplayName(JObject claims) => claims != null ? GetUserName(claims) : null;

        private async Task<JObject> GetDiscoveryDocumentAsync(CognitoSettings settings)
            => (await GetMetadataAsync(settings, false)).Discovery;

        /// <summary>
        /// Looks up the JWK with a matching kid in the cached key set; on a miss it calls itself
        /// once with retried set, which forces a metadata refetch, and returns null if the fresh
        /// set also lacks the key. So an unknown kid costs one discovery download and one key-set
        /// download per call.
        /// </summary>
        private async Task<JObject> FindSigningKeyAsync(CognitoSettings settings, string kid, bool retried = false)
        {
            var metadata = await GetMetadataAsync(settings, retried);
            var keys = metadata.Jwks?["keys"] as JArray;
            if (keys != null)
            {
                foreach (var key in keys.OfType<JObject>())
                    if (string.Equals((string)key["kid"], kid, StringComparison.Ordinal))
                        return key;
            }
            return retried ? null : await FindSigningKeyAsync(settings, kid, true);
        }

        /// <summary>
        /// Returns cached metadata when it matches the authority and has not expired; otherwise it
        /// fetches discovery, then the jwks_uri named there, while holding the lock. The check is
        /// repeated inside the lock so callers that waited behind a refresh reuse its result; a
        /// forced refresh always fetches. A fetch failure propagates and leaves the previous cache
        /// entry in place.
        /// </summary>
        private async Task<OidcMetadata> GetMetadataAsync(CognitoSettings settings, bool forceRefresh)
        {
            var authority = settings.Authority;
            var cached = _metadata;
            if (!forceRefresh && cached != null && cached.IsValidFor(authority))
                return cached;

            await _metadataLock.WaitAsync();
            try
            {
                cached = _metadata;
                if (!forceRefresh && cached != null && cached.IsValidFor(authority))
                    return cached;

                // Discovery is read from the standard OpenID Connect path under the authority URL.
                var discovery = await GetJsonAsync(authority + "/.well-known/openid-configuration");
                var jwksUri = (string)discovery["jwks_uri"];
                if (string.IsNullOrEmpty(jwksUri))
                    throw new CloudAuthException("the user pool's OpenID discovery document has no jwks_uri");

                var jwks = await GetJsonAsync(jwksUri);
                var metadata = new OidcMetadata(authority, discovery, jwks, _metadataLifetime);
                _metadata = metadata;
                return metadata;
            }
            finally
            {
                _metadataLock.Release();
            }
        }

        /// <summary>
        /// A non-success status throws HttpRequestException via EnsureSuccessStatusCode; no
        /// cancellation token is passed.
        /// </summary>
        private async Task<JObject> GetJsonAsync(string url)
        {
            using (var response = await _httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// Throws for null too, because null is not a CognitoSettings.
        /// </summary>
        private static CognitoSettings Require(ICloudAuthSettings settings)
        {
            if (settings is CognitoSettings cognito)
                return cognito;
            throw new CloudAuthException("Cognito sign-in was called with settings from a different cloud provider");
        }

        /// <summary>
        /// A tag wins only when its key is configured and its value is non-blank; results are
        /// trimmed and a blank fallback becomes null. tags must not be null when tagKey is set.
        /// </summary>
        private static string TagOrFallback(IReadOnlyDictionary<string, string> tags, string tagKey, string fallback)
        {
            if (!string.IsNullOrEmpty(tagKey) && tags.TryGetValue(tagKey, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
            return string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
        }

        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        /// <summary>
        /// Converts base64url to standard base64 and restores padding from the length: remainder 2
        /// gets "==" and remainder 3 gets "="; remainder 1 can never be valid and makes
        /// Convert.FromBase64String throw. Example: a 22-character segment has remainder 2 and
        /// becomes 24 characters. Null input decodes to an empty array.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            var base64 = (input ?? "").Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }
    }
}
