using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Common.TLS
{
#if TLS_NESTED_DTO_COPIES // the fuller standalone LeafCertificateRequest.cs and SigningResponse.cs are built instead
    /// <summary>
    /// JSON contract sent from the NCache client to the signing service.
    /// </summary>
    internal sealed class LeafCertificateRequest
    {
        public string Email { get; set; }
        public string Csr { get; set; }
        public string NCacheVersion { get; set; }
    }

    /// <summary>
    /// JSON contract returned by the signing service for a leaf-certificate request.
    /// </summary>
    public sealed class SigningResponse
    {
        public bool Success { get; set; }
        public string LeafCertPem { get; set; }
        public string IntermediateCrt { get; set; }
        public string Message { get; set; }
        public string Error { get; set; }
    }

#endif

    /// <summary>
    /// Calls the signing service to obtain a leaf certificate for a certificate signing request.
    /// </summary>
    public class CertificateRequestClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _signingServiceUrl;
        private readonly NCacheLogger _logger;

        public CertificateRequestClient(string signingServiceUrl, NCacheLogger logger)
        {
            _signingServiceUrl = signingServiceUrl ?? throw new ArgumentNullException(nameof(signingServiceUrl));
            // Each client instance owns its own HttpClient, which is never disposed here.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            _logger = logger;
        }

        /// <summary>
        /// Posts a CSR to the signing service and returns the leaf certificate plus the
        /// intermediate certificate that completes the trust chain.
        /// </summary>
        public async Task<SigningResponse> RequestLeafCertificateAsync(string email, string csrPem)
        {
            _logger?.Info("CertificateRequestClient.RequestLeafCertificateAsync()",
                $"Requesting leaf certificate signature from signing service for account '{email}'.");

            var requestBody = new LeafCertificateRequest
            {
                Email = email,
                Csr = csrPem,
                NCacheVersion = GetCurrentNCacheVersion()
            };

            HttpResponseMessage response;
            try
            {
                // Transport failures and the three-minute timeout are logged and rethrown
                // unchanged, so callers see the original exception type.
                response = await _httpClient.PostAsJsonAsync(_signingServiceUrl, requestBody);
            }
            catch (Exception e)
            {
                _logger?.Error("CertificateRequestClient.RequestLeafCertificateAsync()",
                    $"Request to signing service failed: {e.Message}");
                throw;
            }

            // The body is read before checking the status code because a failed request may still
            // carry an Error or Message field worth reporting.
            string responseBody = await response.Content.ReadAsStringAsync();

            SigningResponse payload = null;
            try
            {
                // A non-JSON body, such as an HTML error page, leaves payload null instead of
                // throwing, so the status-code check below still produces a readable reason.
                payload = JsonSerializer.Deserialize<SigningResponse>(responseBody);
            }
            catch (Exception e)
            {
                _logger?.Error("CertificateRequestClient.RequestLeafCertificateAsync()",
                    $"Signing service response could not be parsed as JSON (HTTP {(int)response.StatusCode}): {e.Message}");
            }

            // Success needs all four conditions; an HTTP 200 with Success false or an empty
            // LeafCertPem is still treated as a rejection.
            if (!response.IsSuccessStatusCode || payload == null || !payload.Success ||
                string.IsNullOrEmpty(payload.LeafCertPem))
            {
                // The reason prefers the service's Error, then its Message, then a 404-specific
                // text, then the raw status code and reason phrase.
                string reason = !string.IsNullOrWhiteSpace(payload?.Error)
                    ? payload.Error
                    : !string.IsNullOrWhiteSpace(payload?.Message)
                        ? payload.Message
                        : (int)response.StatusCode == 404
                            ? "The NCache certificate service was not found (HTTP 404)."
                            : $"Signing service returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase})";
                _logger?.Error("CertificateRequestClient.RequestLeafCertificateAsync()",
                    $"Signing service rejected the request: {reason}");
                throw new InvalidOperationException(reason);
            }

            _logger?.Info("CertificateRequestClient.RequestLeafCertificateAsync()",
                "Signing service returned a leaf certificate successfully.");

            return payload;
        }

        private static string GetCurrentNCacheVersion()
        {
            return typeof(CertificateRequestClient).Assembly.GetName().Version?.ToString(3) ?? string.Empty;
        }
    }
}
