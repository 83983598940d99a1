/*
 * Holds the email, PEM certificate signing request and NCache version that a node sends,
 * serialized as JSON under snake_case names.
 */
using System.Text.Json.Serialization;

namespace Alachisoft.NCache.Common.TLS;

public class LeafCertificateRequest
{
    /// <summary>
    /// String properties default to empty, not null, when never set.
    /// </summary>
    [JsonPropertyName("email")]     public string Email { get; set; } = string.Empty;
    [JsonPropertyName("csr_pem")]   public string Csr { get; set; } = string.Empty;
    /// <summary>NCache version of the requesting node.</summary>
    [JsonPropertyName("ncache_version")] public string NCacheVersion { get; set; } = string.Empty;
}
