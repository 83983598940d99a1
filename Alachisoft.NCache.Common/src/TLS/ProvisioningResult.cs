/*
 * Pairs a PEM leaf chain with its PEM private key.
 */
namespace Alachisoft.NCache.Common.TLS;

public class ProvisioningResult
{
    public string LeafChainPem { get; set; }
    public string PrivateKeyPem { get; set; }
}
