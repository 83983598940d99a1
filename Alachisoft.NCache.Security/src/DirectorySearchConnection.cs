/*
 * Runs account-name searches against an LDAP directory for user, group and optionally group
 * managed service account entries. Execute validates the input, derives a user principal name from
 * the search base's DC components when the user name has no realm or DN, and lets at most eight
 * searches run at once without waiting. It connects through a caller-supplied factory, falls back
 * to a secondary host only when the first connection reports the controller unavailable, checks
 * the search base, then runs a filter built by Filter. Two connection types bind through different
 * LDAP libraries, and each maps bind failures to the exceptions Execute expects.
 */
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alachisoft.NCache.Security
{
    /// <summary>
    /// Execute calls VerifyBase before Search, and disposes the connection when it is done.
    /// </summary>
    public abstract class DirectorySearchConnection : IDisposable
    {
        public abstract void VerifyBase(string searchBase);
        public abstract List<DirectoryAccount> Search(string searchBase, string filter, int limit);
        public abstract void Dispose();
    }

    internal static class DirectoryAccountQuery
    {
        internal const int Limit = 50;
        /// <summary>
        /// Execute takes a slot with Wait(0), so a ninth concurrent search fails at once instead of
        /// queueing.
        /// </summary>
        private static readonly SemaphoreSlim Queries = new SemaphoreSlim(8);

        /// <summary>
        /// With an empty term the filter matches any listed account type that has a sAMAccountName.
        /// Otherwise it is a prefix match on sAMAccountName or cn.
        /// </summary>
        internal static string Filter(string term, bool includeGmsa)
        {
            string accounts = "(|(&(objectCategory=person)(objectClass=user))" +
                "(objectCategory=group)" + (includeGmsa ? "(objectClass=msDS-GroupManagedServiceAccount)" : "") + ")";
            // Escapes filter metacharacters as hex. The backslash is replaced first so the
            // backslashes added by later replacements are not escaped again, e.g. "a*b" becomes
            // "a\2ab" and the filter ends "(sAMAccountName=a\2ab*)".
            string value = term.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28")
                               .Replace(")", "\\29").Replace("\0", "\\00");
            return string.IsNullOrEmpty(term)
                ? "(&(sAMAccountName=*)" + accounts + ")"
                : "(&" + accounts + "(|(sAMAccountName=" + value + "*)(cn=" + value + "*)))";
        }

        /// <summary>
        /// Validation and cancellation checks come before the semaphore is taken, so a rejected
        /// call never holds a slot.
        /// </summary>
        internal static DirectoryAccountSearchResult Execute(UserInfo credentials, string searchBase, string term,
            bool includeGmsa, string host, int port, string secondaryHost, int secondaryPort,
            Func<string, int, string, string, DirectorySearchConnection> connect, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(searchBase)) throw new ArgumentException("Provide a Search Base.");
            if (credentials == null || string.IsNullOrWhiteSpace(credentials.UserId) || string.IsNullOrEmpty(credentials.Password))
                throw new ArgumentException("Provide directory credentials.");
            term = (term ?? "").Trim();
            if (term.Length > 128) throw new ArgumentException("Search names must contain no more than 128 characters.");
            string username = credentials.UserId;
            if (!username.Contains('@') && !username.Contains('\\') && !username.Contains('='))
            {
                var domain = string.Join(".", Regex.Matches(searchBase, @"(?:^|,)\s*DC=([^,]+)",
                    RegexOptions.IgnoreCase).Cast<Match>().Select(match => match.Groups[1].Value.Trim()));
                if (!string.IsNullOrEmpty(domain)) username += "@" + domain;
            }
            // The try/finally starts only after Wait succeeds, so Release is called only for a
            // slot that was actually taken.
            if (!Queries.Wait(0)) throw new InvalidOperationException("Directory search is busy. Please try again.");
            try
            {
                DirectorySearchConnection connection;
                // Only an unavailable controller triggers the fallback. Bad credentials and other
                // errors propagate, and so does any failure on the secondary host.
                try { connection = connect(host, port, username, credentials.Password); }
                catch (DirectorySearchUnavailableException) when (!string.IsNullOrWhiteSpace(secondaryHost))
                {
                    cancellation.ThrowIfCancellationRequested();
                    connection = connect(secondaryHost, secondaryPort, username, credentials.Password);
                }
                using (connection)
                {
                    cancellation.ThrowIfCancellationRequested();
                    connection.VerifyBase(searchBase);
                    cancellation.ThrowIfCancellationRequested();
                    // An empty term still connects and checks the base, so credentials and base
                    // are validated before the caller is asked for a name.
                    if (term.Length == 0) return new DirectoryAccountSearchResult { RequiresSearch = true };
                    var accounts = connection.Search(searchBase, Filter(term, includeGmsa), Limit);
                    cancellation.ThrowIfCancellationRequested();
                    // Execute passes Limit to Search, but Search may still return more entries. In
                    // that case the whole result is rejected rather than cut down.
                    if (accounts.Count > Limit) throw new InvalidOperationException("Directory returned more than 50 accounts.");
                    return new DirectoryAccountSearchResult { Accounts = accounts };
                }
            }
            finally { Queries.Release(); }
        }
    }

    internal sealed class DirectorySearchUnavailableException : Exception
    {
        internal DirectorySearchUnavailableException(Exception inner)
            : base("Directory controller is unavailable.", inner) { }
    }

    internal sealed class DirectorySearchLimitException : Exception
    {
        internal DirectorySearchLimitException(Exception inner)
            : base("Directory query exceeded the allowed limits. Narrow the search.", inner) { }
    }

    internal sealed partial class UnixDirectorySearchConnection : DirectorySearchConnection
    {
        private readonly LdapForNet.LdapConnection connection;

        public override void VerifyBase(string searchBase)
        {
            // A base-scope search returns at most the base entry itself, so a count other than one
            // means the base is missing or cannot be read.
            var request = new LdapForNet.SearchRequest(searchBase, "(objectClass=*)",
                LdapForNet.Native.Native.LdapSearchScope.LDAP_SCOPE_BASE, new[] { "distinguishedName" }) { TimeLimit = TimeSpan.FromSeconds(5) };
            if (((LdapForNet.SearchResponse)connection.SendRequest(request)).Entries.Count != 1)
                throw new InvalidOperationException("Search Base is not accessible.");
        }

        public override void Dispose() => connection.Dispose();
    }

    internal sealed partial class WindowsDirectorySearchConnection : DirectorySearchConnection
    {
        private readonly System.DirectoryServices.Protocols.LdapConnection connection;

        internal WindowsDirectorySearchConnection(string host, int port, string user, string password)
        {
            // Basic auth is chosen for the SSL ports or for a DN-style user name. The 5-second
            // timeout bounds each request on this connection.
            connection = new System.DirectoryServices.Protocols.LdapConnection(new LdapDirectoryIdentifier(host, port), new NetworkCredential(user, password), port == 636 || port == 3269 || user.Contains('=') ? AuthType.Basic : AuthType.Negotiate) { Timeout = TimeSpan.FromSeconds(5) };
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                // Ports 636 and 3269 are the standard LDAPS and Global Catalog SSL ports. Any
                // other port binds without SSL, using a signed and sealed Negotiate bind instead,
                // except a DN as the user name, which Negotiate does not take.
                connection.SessionOptions.SecureSocketLayer = port == 636 || port == 3269;
                if (connection.AuthType == AuthType.Negotiate)
                {
                    connection.SessionOptions.Signing = true;
                    connection.SessionOptions.Sealing = true;
                }
                connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                // The bind happens in the constructor, so a constructed instance is already
                // authenticated.
                connection.Bind();
            }
            catch (System.DirectoryServices.Protocols.LdapException exception) when (exception.ErrorCode == 81 || exception.ErrorCode == 91)
            {
                // Each catch disposes the connection here because a constructor that throws gives
                // the caller no instance to dispose.
                connection.Dispose();
                throw new DirectorySearchUnavailableException(exception);
            }
            catch (System.DirectoryServices.Protocols.LdapException exception) when (exception.ErrorCode == 49)
            {
                connection.Dispose();
                throw new UnauthorizedAccessException("Directory credentials are invalid.", exception);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public override void VerifyBase(string searchBase)
        {
            var request = new SearchRequest(searchBase, "(objectClass=*)", SearchScope.Base, "distinguishedName") { TimeLimit = TimeSpan.FromSeconds(5) };
            if (((SearchResponse)connection.SendRequest(request)).Entries.Count != 1)
                throw new InvalidOperationException("Search Base is not accessible.");
        }

        public override void Dispose() => connection.Dispose();
    }
}
