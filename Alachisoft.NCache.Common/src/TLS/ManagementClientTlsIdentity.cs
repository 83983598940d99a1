using System;
using System.Threading;
using Alachisoft.NCache.Common.Communication.Secure;

namespace Alachisoft.NCache.Common.TLS;

/// <summary>
/// Identity used by a management-protocol client for the <b>mutual-TLS connection to a node</b>.
///
/// Resolution order is: explicit certificate → node's own leaf certificate → fail.
/// </summary>
public static class ManagementClientTlsIdentity
{
    private static string CurrentPath
    {
        get => s_certificatePath.Value;
        set => s_certificatePath.Value = value;
    }
    private static string CurrentPassword
    {
        get => s_certificatePassword.Value;
        set => s_certificatePassword.Value = value;
    }

    /// <summary>
    /// The AsyncLocal storage lets each async flow keep its own certificate settings. A value set
    /// in one flow is not seen by flows that are already running.
    /// </summary>
    private static readonly AsyncLocal<string> s_certificatePath = new AsyncLocal<string>();
    private static readonly AsyncLocal<string> s_certificatePassword = new AsyncLocal<string>();

    /// <summary>Path to the PKCS#12 file holding the client certificate and private key.</summary>
    public static string CertificatePath
    {
        get => CurrentPath;
        // Blank or whitespace input clears the path. Other values are stored trimmed.
        set => CurrentPath = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Password guarding the private key. Null if the key is not protected.</summary>
    public static string CertificatePassword
    {
        get => CurrentPassword;
        // An empty password is stored as null and means the key is unprotected. Whitespace is kept
        // as given, unlike the path.
        set => CurrentPassword = string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>False lets a run the web manager starts go without a certificate of its own.</summary>
    public static bool RequireExplicitCertificate { get; set; } = true;

    /// <summary>True when a path is registered, whether or not it currently resolves.</summary>
    public static bool HasExplicitCertificate => CertificatePath != null;

    /// <summary>
    /// Clears the settings only for the current async flow.
    /// </summary>
    public static void Reset()
    {
        CurrentPath = null;
        CurrentPassword = null;
    }

    /// <summary>True when the local node has a leaf certificate it could present.</summary>
    public static bool NodeCertificateAvailable
    {
        get
        {
            try
            {
                // Both sources must be consulted: the configured leaf path and the
                // default leaf file in the certificates folder.
                if (SslConfiguration_IsConfiguredLeaf()) return true;

                string candidate = System.IO.Path.Combine(AppUtil.CertsDir, AppUtil.LEAF_PEM);
                return System.IO.File.Exists(candidate);
            }
            catch (Exception)
            {
                // Any failure while probing the file system is reported as no certificate.
                return false;
            }
        }
    }

    private static bool SslConfiguration_IsConfiguredLeaf()
    {
        // The configured path counts only when IsConfiguredPath accepts it and the file exists.
        string configured = SslConfiguration.LeafCertPath;
        return SslConfiguration.IsConfiguredPath(configured)
            && System.IO.File.Exists(configured);
    }

    /// <summary>Error text shared by the server and both clients.</summary>
    public static string MissingCertificateMessage(string server) =>
        "The NCache server" + (string.IsNullOrEmpty(server) ? "" : $" '{server}'") +
        " requires mutual TLS. Specify the client certificate with -TlsCertPath, " +
        "and its password with -TlsCertPassword if the private key is encrypted.";
}
