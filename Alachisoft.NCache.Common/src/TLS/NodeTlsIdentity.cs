namespace Alachisoft.NCache.Common.TLS;

/// <summary>
/// Process-level switch that says "this process is an NCache node — its own
/// certificate should supply the identity for node-to-node TLS handshakes."
///
/// The switch is opt-in: a node host calls <see cref="Enable"/> once at startup.
/// Client tools never call it, so they keep presenting their own client cert.
/// </summary>
public static class NodeTlsIdentity
{
    /// <summary>
    /// The field is volatile so a flag set at startup is seen by other threads. It can be turned on
    /// but never back off.
    /// </summary>
    private static volatile bool s_enabled = false;

    /// <summary>
    /// Mark this process as a node host. After calling, <see cref="UseNodeCertificate"/>
    /// returns <c>true</c>.
    /// </summary>
    public static void Enable() => s_enabled = true;

    public static bool UseNodeCertificate => s_enabled;
}
