namespace Alachisoft.NCache.Common.TLS;

/// <summary>
/// Encodes and decodes the TLS state a node reports on the client-to-node
/// management connection.
/// </summary>
public static class ManagementTlsFlags
{
    public const int CommandOverload = 2;

    // Bit values chosen so that legacy built-in True (== 1) naturally selects
    // TlsEnabled, while MutualTlsRequired must be encoded explicitly.
    public const int None = 0;
    public const int TlsEnabled = 1;
    public const int MutualTlsRequired = 2;

    /// <summary>Encode a TLS state as a bit mask; mutual TLS is only set together with TLS.</summary>
    public static int Compose(bool tlsEnabled, bool mutualTlsRequired)
    {
        int value = None;
        if (tlsEnabled) value |= TlsEnabled;
        // Mutual TLS without TLS encodes as None. For example, Compose(false, true) gives 0 and
        // Compose(true, true) gives 3.
        if (tlsEnabled && mutualTlsRequired) value |= MutualTlsRequired;
        return value;
    }

    /// <summary>
    /// Decode the value returned by the node. A legacy node echoes a
    /// <see cref="bool"/> — authoritative for the presence/absence of TLS.
    /// A newer node echoes an <see cref="int"/> carrying the full state.
    /// </summary>
    public static void Parse(object? returnValue, out bool tlsEnabled, out bool mutualTlsRequired)
    {
        tlsEnabled = false;
        mutualTlsRequired = false;

        // A bool from a legacy node only signals TLS on or off, so mutual TLS stays false.
        if (returnValue is bool legacy)
        {
            tlsEnabled = legacy;
            return;
        }

        if (returnValue is int code)
        {
            tlsEnabled = (code & TlsEnabled) != 0;
            // The mutual bit counts only when the TLS bit is also set, so a code of 2 decodes as
            // neither. Any value that is not a bool or int leaves both flags false.
            mutualTlsRequired = tlsEnabled && (code & MutualTlsRequired) != 0;
        }
    }
}
