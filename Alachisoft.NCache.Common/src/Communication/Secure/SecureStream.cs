using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.TLS;

namespace Alachisoft.NCache.Common.Communication.Secure
{
    /// <summary>
    /// TLS over a connected socket with this node's certificates: the leaf from the certificate
    /// store as server (and as client under mutual TLS), and the store's roots as the only trust.
    /// </summary>
    public class SecureStream
    {
        private readonly Socket _socket;
        private readonly SslProtocols _protocols;
        private readonly EncryptionPolicy _encryptionPolicy;
        private readonly ICertificateStore _store;
        private readonly bool _leaveSocketOpen;

        /// <param name="certificateStore">Where the certificates come from; null for the node's store.</param>
        public SecureStream(Socket socket, SslProtocols sslProtocols, EncryptionPolicy encryptionPolicy,
            ICertificateStore certificateStore, bool leaveSocketOpen)
        {
            _socket = socket;
            _protocols = sslProtocols;
            _encryptionPolicy = encryptionPolicy;
            _store = certificateStore;
            _leaveSocketOpen = leaveSocketOpen;
        }

        /// <summary>The authenticated stream; null until an Initialize call succeeds.</summary>
        public SslStream InnerStream { get; private set; }

        public void InitializeAsServer(bool mutualTls, ILogger logger, bool detailedLogs, bool errorLogs)
        {
            ICertificateStore store = _store ?? CertificateStoreFactory.Create(logger);
            SslStream stream = new SslStream(new NetworkStream(_socket, !_leaveSocketOpen), false,
                (sender, certificate, chain, errors) => !mutualTls || IsTrusted(store, certificate));
            stream.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = store.GetServerCertificateContext(),
                ClientCertificateRequired = mutualTls,
                EnabledSslProtocols = _protocols,
                EncryptionPolicy = _encryptionPolicy
            });
            if (detailedLogs && logger != null)
                logger.Info("SecureStream.InitializeAsServer", "TLS " + stream.SslProtocol + " with " + _socket.RemoteEndPoint);
            InnerStream = stream;
        }

        /// <summary>Client side of a connection to another node, which must present a certificate the store trusts.</summary>
        public void InitializeAsInternalClient(ILogger logger, bool mutualTls, bool detailedLogs, bool errorLogs)
        {
            ICertificateStore store = _store ?? CertificateStoreFactory.Create(logger);
            SslStream stream = new SslStream(new NetworkStream(_socket, !_leaveSocketOpen), false,
                (sender, certificate, chain, errors) => IsTrusted(store, certificate));
            stream.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = ((System.Net.IPEndPoint)_socket.RemoteEndPoint).Address.ToString(),
                ClientCertificateContext = mutualTls ? store.GetClientCertificateContext() : null,
                EnabledSslProtocols = _protocols,
                EncryptionPolicy = _encryptionPolicy
            });
            if (detailedLogs && logger != null)
                logger.Info("SecureStream.InitializeAsInternalClient", "TLS " + stream.SslProtocol + " with " + _socket.RemoteEndPoint);
            InnerStream = stream;
        }

        /// <summary>Whether the certificate chains to one of the store's roots.</summary>
        private static bool IsTrusted(ICertificateStore store, X509Certificate certificate)
        {
            if (certificate == null) return false;
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (X509Certificate root in store.GetAllRootCertificates())
                    chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(root));
                return chain.Build(new X509Certificate2(certificate));
            }
        }
    }
}
