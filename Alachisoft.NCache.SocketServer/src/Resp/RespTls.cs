using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.TLS;

namespace Alachisoft.NCache.SocketServer.Resp
{
	/// <summary>
	/// TLS for the RESP port, built on the very types NCache's own server uses
	/// rather than on a second copy of the settings.
	/// </summary>
	/// <remarks>
	/// Connections are wrapped in a <see cref="SecureStream"/> configured from
	/// <see cref="SslConfiguration"/> — protocol, encryption policy and the
	/// mutual-TLS switch — so the RESP port is encrypted exactly when NCache's
	/// own TLS is on, and the node's certificate comes from NCache's own
	/// certificate store.
	/// </remarks>
	internal static class RespTls
	{
		/// <summary>Log module tag.</summary>
		private const string Module = "RespTls";

		/// <summary>
		/// Whether NCache's server-mode TLS switch is on.
		/// </summary>
		/// <remarks>
		/// Never throws. If tls.ncconf is unreadable the answer is to serve TLS
		/// anyway: no certificate is then resolved and the listener does not
		/// start, so it can never drift into serving plaintext on a port the
		/// administrator believes is encrypted.
		/// </remarks>
		private static bool ReadEnabled()
		{
			try
			{
				// Reading this property may throw when tls.ncconf cannot be read. The catch below
				// turns that into a closed answer.
				return SslConfiguration.SslConnectionEnabled;
			}
			catch (Exception ex)
			{
				// Fail closed, and remember that the configuration could not be
				// read so that no certificate lookup is attempted afterwards.
				_configurationUnreadable = true;
				RespLog.Error("RespTls.Enabled", "NCache's TLS configuration (tls.ncconf) could not be read, so the RESP port will not be started: " + ex.Message);
				// Returning true while also setting _configurationUnreadable makes Certificate
				// resolve to null. StartupDescription then reports that the listener will not
				// start.
				return true;
			}
		}

		/// <summary>
		/// The certificate to serve, resolved once and then held.
		/// </summary>
		/// <remarks>
		/// Resolved lazily rather than at startup so that running without TLS
		/// never touches the certificate store at all. Resolution failure is
		/// recorded and reported rather than thrown.
		/// </remarks>
		public static X509Certificate2 Certificate
		{
			get
			{
				// This is double-checked locking. The first test skips the lock once resolved, and
				// the second stops two racing threads from both calling Resolve.
				if (_resolved)
					return _certificate;

				lock (Sync)
				{
					if (_resolved)
						return _certificate;

					_certificate = Resolve();
					// _resolved is set even when Resolve returned null. A failed lookup is
					// therefore not retried, and its error is logged only once.
					_resolved = true;
					return _certificate;
				}
			}
		}

		/// <summary>The shared state, and the lock that guards it.</summary>
		private static readonly object Sync = new object();

		/// <summary>Whether the server certificate has been looked up yet.</summary>
		private static bool _resolved = false;

		/// <summary>
		/// Set when tls.ncconf could not be read, so the certificate is not
		/// looked up afterwards.
		/// </summary>
		private static bool _configurationUnreadable = false;

		/// <summary>The resolved certificate, or null when none could be served.</summary>
		private static X509Certificate2 _certificate;

		/// <summary>
		/// Looks the node's certificate up in NCache's certificate store.
		/// </summary>
		/// <remarks>
		/// Null when no certificate can be served. Serving a listener with no
		/// certificate is worse than not serving it.
		/// </remarks>
		private static X509Certificate2 Resolve()
		{
			// The configuration is what is unreadable; reading the store would
			// frame the error as a certificate problem.
			if (_configurationUnreadable)
				return null;

			try
			{
				// The store is created per lookup. This happens at most once, because of the
				// _resolved guard.
				ICertificateStore store = CertificateStoreFactory.Create(RespLog.Logger);
				X509Certificate2 certificate = store.GetLeafCertificate();

				if (certificate == null)
				{
					RespLog.Error("RespTls.Certificate", "NCache's certificate store returned no leaf certificate, so the RESP port cannot serve TLS.");
					return null;
				}

				RespLog.Detail("RespTls.Certificate", "using NCache's configured certificate (subject " + certificate.Subject + ", thumbprint " + certificate.Thumbprint + ")");
				return certificate;
			}
			catch (Exception ex)
			{
				// This is the same certificate the client port uses, so its
				// failure is not specific to the RESP listener at all.
				RespLog.Error("RespTls.Certificate", "TLS is enabled in tls.ncconf but NCache's own certificate could not be loaded, so the RESP port cannot be served: " + ex.Message + ". This is the certificate the protobuf client port uses as well - fix it there and RESP follows.");
				return null;
			}
		}

		/// <summary>
		/// Wraps the accepted socket in an NCache <see cref="SslStream"/>, as
		/// server.
		/// </summary>
		/// <remarks>
		/// Returns null when the handshake fails or produces no stream; a
		/// partially built stream is disposed.
		/// </remarks>
		public static SslStream Authenticate(Socket socket, string remote)
		{
			SecureStream secure = null;
			try
			{
				// The socket and protocol settings come straight from SslConfiguration, so the
				// RESP port negotiates what the client port does.
				secure = new SecureStream(
					socket,
					SslConfiguration.SslProtocols,
					SslConfiguration.EncryptionPolicy,
					null,
					false);

				secure.InitializeAsServer(SslConfiguration.IsMutualTls, RespLog.Logger, RespLog.IsDetailedEnabled, RespLog.IsErrorEnabled);

				SslStream stream = secure.InnerStream;
				if (stream == null)
				{
					RespLog.Detail("RespTls.Authenticate", remote + " TLS handshake produced no stream");
					return null;
				}

				RespLog.Detail("RespTls.Authenticate", remote + " negotiated " + stream.SslProtocol + " / " + stream.CipherAlgorithm);
				return stream;
			}
			catch (Exception ex)
			{
				RespLog.Detail("RespTls.Authenticate", remote + " TLS handshake failed: " + ex.Message);
				try
				{
					// Only the inner stream is disposed here. Failures while disposing are
					// swallowed so the caller always gets null rather than a second exception.
					if (secure != null && secure.InnerStream != null)
						secure.InnerStream.Dispose();
				}
				catch
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Outbound counterpart of <see cref="Authenticate"/>: wraps an
		/// already-connected peer socket in NCache's own
		/// <see cref="SecureStream"/>, as client rather than server.
		/// </summary>
		public static SslStream AuthenticateClient(Socket socket)
		{
			// Unlike Authenticate, this method does not catch. Handshake failures reach the caller
			// of the peer connection.
			SecureStream secure = new SecureStream(
				socket,
				SslConfiguration.SslProtocols,
				SslConfiguration.EncryptionPolicy,
				null,
				false);

			secure.InitializeAsInternalClient(RespLog.Logger, SslConfiguration.IsMutualTls, RespLog.IsDetailedEnabled, RespLog.IsErrorEnabled);
			return secure.InnerStream;
		}

		private static bool MutualTls
		{
			get
			{
				// This is used only for the startup text, so an unreadable configuration reports
				// mutual TLS as off instead of throwing.
				try { return SslConfiguration.IsMutualTls; }
				catch { return false; }
			}
		}

		/// <summary>The NCache-configured TLS protocol, for the startup line only.</summary>
		private static string Protocol()
		{
			try
			{
				System.Security.Authentication.SslProtocols protocols = SslConfiguration.SslProtocols;
				// SslProtocols.None means the protocol is left to the platform, so the log says
				// "negotiated".
				return protocols == System.Security.Authentication.SslProtocols.None ? "negotiated" : protocols.ToString();
			}
			catch
			{
				return "negotiated";
			}
		}

		/// <summary>
		/// The startup log line: whether, and how, the RESP port is encrypted.
		/// </summary>
		/// <remarks>
		/// Spelled out so that the plaintext case is loud rather than silent.
		/// </remarks>
		public static string StartupDescription
		{
			get
			{
				// Enabled is true when the configuration is unreadable. That case falls through to
				// the no-certificate message, not the plaintext one.
				if (!Enabled)
				{
					return "RESP transport: plaintext. TLS is disabled in NCache's tls.ncconf; enable it there and the RESP port is encrypted along with everything else.";
				}

				X509Certificate2 certificate = Certificate;
				if (certificate == null)
				{
					return "RESP transport: TLS is enabled in NCache's tls.ncconf but no usable certificate could be loaded - the listener will not start.";
				}

				return "RESP transport: TLS enabled from NCache's tls.ncconf (protocol " + Protocol() + ", certificate " + certificate.Subject + ", thumbprint " + certificate.Thumbprint + ")." +
					(MutualTls ? " Mutual TLS is on, so a RESP client must present a client certificate this node trusts - a stock Redis client has to be configured with one." : string.Empty);
			}
		}

		/// <summary>Whether NCache's server-mode TLS is on, as tls.ncconf said when a listener last started.</summary>
		public static bool Enabled { get; private set; } = ReadEnabled();

		/// <summary>Reads tls.ncconf and the certificate again, for a listener that starts after they changed.</summary>
		internal static void Reload()
		{
			lock (Sync)
			{
				_configurationUnreadable = false;
				Enabled = ReadEnabled();
				_resolved = false;
			}
		}
	}
}
