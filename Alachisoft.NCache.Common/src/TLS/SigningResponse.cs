/*
 * Maps the signing service's JSON reply: a success flag, the issued leaf and intermediate
 * certificates, the expiry, and message or error text.
 */
using System;
using System.Text.Json.Serialization;

namespace Alachisoft.NCache.Common.TLS;

public class SigningResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("leaf_cert_pem")]
    public string LeafCertPem { get; set; } = string.Empty;

    [JsonPropertyName("intermediate_crt")]
    public string IntermediateCrt { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a reply without not_after leaves this null rather than a default date.
    /// </summary>
    [JsonPropertyName("not_after")]
    public DateTime? NotAfter { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("error")]
    public string Error { get; set; } = string.Empty;
}
