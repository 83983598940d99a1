using System.Net.Sockets;
using Alachisoft.NCache.Common.Communication.Secure;

namespace Alachisoft.NGroups.Blocks
{
    /// <summary>
    /// A connected socket's TLS: the node's secure stream over it, with the configured protocols.
    /// The socket stays open when the stream is dropped; its owner closes it.
    /// </summary>
    public class TLSSocketIO
    {
        public TLSSocketIO(Socket socket)
        {
            SecureStream = new SecureStream(socket, SslConfiguration.SslProtocols, SslConfiguration.EncryptionPolicy, null, true);
        }

        public SecureStream SecureStream { get; }
    }

    /// <summary>What nodes log when they switch a connection to TLS, or find the two ends set up differently.</summary>
    public static class TlsLogMessages
    {
        public const string SwitchingToSecureStream = "Switching the connection to a secure stream.";

        /// <summary>{0}: the node with TLS enabled; {1}: the node without.</summary>
        public const string ConfigurationMismatch = "TLS is enabled on {0} but not on {1}; both ends of a connection must have the same TLS setting.";
    }
}
