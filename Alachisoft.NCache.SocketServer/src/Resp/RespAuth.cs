using System;
using System.Collections.Generic;
using Alachisoft.NCache.SocketServer.Resp.Protocol;

namespace Alachisoft.NCache.SocketServer.Resp
{
    /// <summary>
    /// Authentication gate for the RESP port.
    ///
    /// With NCache security enabled on the cache, AUTH carries real NCache credentials that are
    /// checked against the directory. Otherwise what is checked is a shared secret supplied by the
    /// operator (<see cref="Password"/>), and the only accepted user name is <c>default</c>:
    /// everyone who knows the password gets the same access.
    ///
    /// When neither is configured the gate is open, exactly as Redis is open by default.
    /// </summary>
    internal static class RespAuth
    {
        private const string Module = "RespAuth";
        private const string EnvVar = "NCACHE_RESP_PASSWORD";

        // Read once at startup.
        private static readonly byte[] Password = ReadPassword();

        /// <summary>
        /// Commands that are answered before the client has authenticated. Everything else is
        /// blocked until authentication succeeds.
        /// </summary>
        private static readonly HashSet<string> AllowedUnauthenticated = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AUTH", "HELLO", "QUIT", "RESET",
        };

        /// <summary>
        /// Authentication is demanded as soon as either directory security or a shared password is
        /// in force; with neither, every command passes.
        /// </summary>
        public static bool Required { get { return RespDirectoryAuth.Enabled || Password != null; } }

        /// <summary>
        /// The shared credential RESP peers use when they forward to one another, or
        /// <c>null</c> for none.
        /// </summary>
        public static string PeerCredential
        {
            // The shared password is handed to peers as UTF-8 text, the same encoding it was read
            // in, so the bytes round-trip to what this node compares against.
            get { return Password != null ? System.Text.Encoding.UTF8.GetString(Password) : null; }
        }

        private static byte[] ReadPassword()
        {
            try
            {
                string value = Environment.GetEnvironmentVariable(EnvVar);
                // An unset or empty variable means no password at all, so an empty string can
                // never become the password.
                return string.IsNullOrEmpty(value) ? null : System.Text.Encoding.UTF8.GetBytes(value);
            }
            catch { return null; }
        }

        /// <summary>
        /// True when a command must be refused because the client has not authenticated. Sends the
        /// Redis error that makes a client re-authenticate rather than treat the reply as data.
        /// </summary>
        public static bool Blocks(RespRequest request, RespWriter writer, RespConnectionState state)
        {
            // Once a connection has authenticated it stays authenticated; nothing here clears the
            // flag.
            if (!Required || state.Authenticated) return false;
            // A null command name is matched as an empty name, which is not on the list and so is
            // blocked.
            if (AllowedUnauthenticated.Contains(request.Name ?? string.Empty)) return false;
            writer.WriteError("NOAUTH Authentication required.");
            return true;
        }

        public static RespCommandOutcome Auth(RespRequest request, RespWriter writer, RespConnectionState state, string cacheName, Alachisoft.NCache.Security.ICacheSecurityProvider security)
        {
            // One argument is the password alone; two are a user name and a password. Any other
            // count is refused before either path is tried.
            if (request.ArgCount < 1 || request.ArgCount > 2)
            {
                writer.WriteError("ERR wrong number of arguments for 'auth' command");
                return RespCommandOutcome.Continue;
            }

            // With security enabled on the cache, AUTH carries real NCache credentials and is
            // checked against the directory service rather than compared to one password.
            if (RespDirectoryAuth.Enabled)
                return AuthAgainstDirectory(request, writer, state, cacheName, security);

            // Reached only with the directory off and no password set, so there is nothing to
            // compare against.
            if (!Required)
            {
                // Redis wording, so the usual client fallback behaves as expected.
                writer.WriteError("ERR Client sent AUTH, but no password is set. Did you mean AUTH <username> <password>?");
                return RespCommandOutcome.Continue;
            }

            byte[] presented;
            if (request.ArgCount == 2)
            {
                // A missing user argument decodes as an empty name, which fails the check below
                // rather than throwing.
                string user = System.Text.Encoding.UTF8.GetString(request.GetArg(0) ?? new byte[0]);
                // Only the default user exists; the password is what identifies the caller.
                if (!string.Equals(user, "default", StringComparison.Ordinal))
                {
                    writer.WriteError("WRONGPASS invalid username-password pair or user is disabled.");
                    // The rejected name is logged, but the password never is.
                    RespLog.Warn(Module, "rejected AUTH for unknown user '" + user + "' from " + state.RemoteEndPoint);
                    return RespCommandOutcome.Continue;
                }
                // For example, AUTH default secret presents "secret", and AUTH secret presents the
                // same bytes.
                presented = request.GetArg(1);
            }
            else presented = request.GetArg(0);

            // Compared down a path that takes the same time whatever the input, so a refusal
            // cannot be told apart from a partial match by response timing.
            if (!FixedTimeEquals(presented, Password))
            {
                writer.WriteError("WRONGPASS invalid username-password pair or user is disabled.");
                RespLog.Warn(Module, "failed AUTH from " + state.RemoteEndPoint);
                return RespCommandOutcome.Continue;
            }

            state.Authenticated = true;
            RespLog.Detail(Module, state.RemoteEndPoint + " authenticated");
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// Check a username and password with the cache's security provider.
        ///
        /// A single argument is accepted when it matches the node's shared password. A failure
        /// is answered with the Redis WRONGPASS error, or LOADING while the outcome cannot yet be
        /// determined; the detailed reason is only logged.
        /// </summary>
        private static RespCommandOutcome AuthAgainstDirectory(RespRequest request, RespWriter writer, RespConnectionState state, string cacheName, Alachisoft.NCache.Security.ICacheSecurityProvider security)
        {
            // A single argument here is compared only to the node password and is never sent to
            // the directory, so a directory password on its own is refused.
            if (request.ArgCount != 2)
            {
                // A node secret alone is a valid login.
                if (Password != null && FixedTimeEquals(request.GetArg(0), Password))
                {
                    state.Authenticated = true;
                    RespLog.Detail(Module, state.RemoteEndPoint + " authenticated with the node credential");
                    writer.WriteSimpleString("OK");
                    return RespCommandOutcome.Continue;
                }

                writer.WriteError("ERR this cache authenticates against the directory. Use AUTH <username> <password>.");
                RespLog.Warn(Module, "rejected AUTH with no user name from " + state.RemoteEndPoint);
                return RespCommandOutcome.Continue;
            }

            string user = System.Text.Encoding.UTF8.GetString(request.GetArg(0) ?? new byte[0]);
            string presented = System.Text.Encoding.UTF8.GetString(request.GetArg(1) ?? new byte[0]);

            string failure;
            bool indeterminate;
            // The indeterminate flag separates "cannot tell yet" from "wrong", so clients retry on
            // LOADING and do not give up.
            if (!RespDirectoryAuth.TryAuthenticate(security, user, presented, cacheName, out failure, out indeterminate))
            {
                if (indeterminate)
                {
                    writer.WriteError("LOADING NCache is not ready to authenticate on this cache yet.");
                    RespLog.Warn(Module, "AUTH unavailable for '" + user + "' from " + state.RemoteEndPoint + ": " + failure);
                }
                else
                {
                    writer.WriteError("WRONGPASS invalid username-password pair or user is disabled.");
                    RespLog.Warn(Module, "failed AUTH for '" + user + "' from " + state.RemoteEndPoint + ": " + failure);
                }
                return RespCommandOutcome.Continue;
            }

            // Remembered so that forwarding to peers can present a login that has been accepted.
            state.Authenticated = true;
            state.AuthenticatedUser = user;
            // This is the login that peer forwarding presents to other nodes when no node password
            // is set.
            Cluster.RespPeerCredentials.Remember(user, presented);
            RespLog.Detail(Module, state.RemoteEndPoint + " authenticated as '" + user + "'");
            writer.WriteSimpleString("OK");
            return RespCommandOutcome.Continue;
        }

        /// <summary>
        /// AUTH carried on the HELLO that opens a protocol 3 handshake.
        ///
        /// Redis clients normally present their credential through HELLO's optional AUTH clause rather
        /// than as a separate command, so it is checked exactly as AUTH would check it.
        /// </summary>
        public static bool TryAuthenticateFromHello(byte[] user, byte[] password, RespConnectionState state, string cacheName, Alachisoft.NCache.Security.ICacheSecurityProvider security)
        {
            // With no authentication configured, a HELLO carrying credentials is accepted whatever
            // it holds.
            if (!Required)
                return true;

            // A missing user decodes as an empty name, which is never "default", so it fails
            // without a directory.
            string name = System.Text.Encoding.UTF8.GetString(user ?? new byte[0]);

            if (RespDirectoryAuth.Enabled)
            {
                string failure;
                bool indeterminate;
                if (!RespDirectoryAuth.TryAuthenticate(security, name, System.Text.Encoding.UTF8.GetString(password ?? new byte[0]), cacheName, out failure, out indeterminate))
                {
                    RespLog.Warn(Module, (indeterminate ? "HELLO AUTH unavailable for '" : "failed HELLO AUTH for '") + name + "' from " + state.RemoteEndPoint + ": " + failure);
                    return false;
                }
                state.Authenticated = true;
                state.AuthenticatedUser = name;
                Cluster.RespPeerCredentials.Remember(name, System.Text.Encoding.UTF8.GetString(password ?? new byte[0]));
                return true;
            }

            // Without directory security the only meaningful user name is the one AUTH would accept.
            if (!string.Equals(name, "default", StringComparison.Ordinal))
                return false;
            // This fails when the password is null, so HELLO with an AUTH clause always fails when
            // only the directory would apply.
            if (!FixedTimeEquals(password, Password))
                return false;

            state.Authenticated = true;
            return true;
        }

        /// <summary>
        /// Equality of two byte sequences whose duration does not depend on where they differ.
        ///
        /// Ordinary comparison returns at the first mismatch, which lets a caller learn a
        /// password one character at a time by measuring the response. The loop always runs
        /// the full length, and an accumulator replaces the early exit.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // A null on either side never matches, so an absent argument can never equal an unset
            // password.
            if (a == null || b == null) return false;
            // Only the length can leak through an early exit; the content never does.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // XOR is zero only for equal bytes, and OR keeps any difference. For example,
            // 0x41^0x41=0 and 0x41^0x42=0x03, giving a final diff of 3.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// The text to log at startup, stating the authentication posture of the port.
        /// </summary>
        public static string StartupWarning
        {
            get
            {
                if (RespDirectoryAuth.Enabled)
                {
                    string message = RespDirectoryAuth.StartupNote;
                    // With the directory on but no node password, forwarding borrows a remembered
                    // user login, which the warning tells the operator.
                    if (Password == null)
                        message += " Note that NCACHE_RESP_PASSWORD is not set, so cross-node forwarding logs in to other"
                            + " nodes with the directory login most recently accepted here, and serves through NCache's"
                            + " cluster channel when none is accepted. Set it on every node to give forwarding a"
                            + " credential of its own.";
                    return message;
                }

                if (Required)
                    return "RESP authentication is ENABLED (shared password from " + EnvVar + "). This port"
                        + " has no concept of a user: everyone who knows the password has the same full"
                        + " access. Enable NCache security on this cache to authenticate real accounts"
                        + " instead.";
                return "SECURITY: the RESP port has NO AUTHENTICATION. Anyone who can reach it has full"
                    + " read and write access to this cache. Set " + EnvVar + " to require a password."
                    + " Do not expose this port to an untrusted network.";
            }
        }
    }
}
