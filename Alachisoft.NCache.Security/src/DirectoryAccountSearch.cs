/*
 * Searches an LDAP directory for accounts and turns each entry into a DirectoryAccount from its
 * first sAMAccountName, its distinguished name and a type read from its object classes. One
 * connection class uses LdapForNet and the other System.DirectoryServices.Protocols. Both request
 * only those two attributes over the whole subtree, with a five-second time limit and the caller's
 * size limit. Both raise DirectorySearchLimitException, instead of returning a partial list, when
 * either limit is hit. The LdapForNet connection connects and binds in its constructor.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using static LdapForNet.Native.Native;

namespace Alachisoft.NCache.Security
{
    public class DirectoryAccount
    {
        public string Name { get; set; }
        public string DN { get; set; }
        public string Type { get; set; }

        internal static DirectoryAccount From(string dn, IEnumerable<string> names, IEnumerable<string> objectClasses)
        {
            var classes = objectClasses ?? Enumerable.Empty<string>();
            // Classes are matched ignoring case, and msDS-GroupManagedServiceAccount is checked
            // before group, so an entry with neither class, or with no classes at all, is a User.
            string type = classes.Contains("msDS-GroupManagedServiceAccount", StringComparer.OrdinalIgnoreCase) ? "Gmsa User"
                : classes.Contains("group", StringComparer.OrdinalIgnoreCase) ? "Group" : "User";
            // Name is null when the entry has no sAMAccountName.
            return new DirectoryAccount { Name = names?.FirstOrDefault(), DN = dn, Type = type };
        }
    }

    public class DirectoryAccountSearchResult
    {
        public List<DirectoryAccount> Accounts { get; set; } = new List<DirectoryAccount>();
        public bool RequiresSearch { get; set; }
    }

    internal sealed partial class UnixDirectorySearchConnection
    {
        /// <summary>
        /// Every failure disposes the connection before the exception leaves. The first catch whose
        /// filter matches picks the exception, so a connect error is checked before result code 49.
        /// </summary>
        internal UnixDirectorySearchConnection(string host, int port, string user, string password)
        {
            connection = new LdapForNet.LdapConnection();
            try
            {
                connection.SetOption(LdapOption.LDAP_OPT_NETWORK_TIMEOUT, 5);
                // Ports 636 and 3269, the LDAPS and Global Catalog TLS ports, get the LDAPS
                // schema; any other port, such as 389, uses plain LDAP.
                connection.Connect(host, port, port == 636 || port == 3269 ? LdapForNet.LdapSchema.LDAPS : LdapForNet.LdapSchema.LDAP);
                connection.Bind("SIMPLE", user, password);
            }
            catch (LdapForNet.LdapException exception) when (exception.Message.Contains("Connect Error"))
            {
                connection.Dispose();
                throw new DirectorySearchUnavailableException(exception);
            }
            catch (LdapForNet.LdapException exception) when (exception.ResultCode == 49)
            {
                // Result code 49 is LDAP's invalidCredentials.
                connection.Dispose();
                throw new UnauthorizedAccessException("Directory credentials are invalid.", exception);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public override List<DirectoryAccount> Search(string searchBase, string filter, int limit)
        {
            var request = new LdapForNet.SearchRequest(searchBase, filter, LdapSearchScope.LDAP_SCOPE_SUBTREE, "sAMAccountName", "objectClass")
                { TimeLimit = TimeSpan.FromSeconds(5), SizeLimit = limit };
            try
            {
                return ((LdapForNet.SearchResponse)connection.SendRequest(request)).Entries
                    .Select(entry => DirectoryAccount.From(entry.Dn, entry.Attributes.GetValueOrDefault("sAMAccountName"), entry.Attributes.GetValueOrDefault("objectClass")))
                    .ToList();
            }
            catch (LdapForNet.LdapException exception) when (exception.ResultCode == 3 || exception.ResultCode == 4)
            {
                // Result codes 3 and 4 are LDAP's timeLimitExceeded and sizeLimitExceeded.
                throw new DirectorySearchLimitException(exception);
            }
        }
    }

    internal sealed partial class WindowsDirectorySearchConnection
    {
        public override List<DirectoryAccount> Search(string searchBase, string filter, int limit)
        {
            var request = new SearchRequest(searchBase, filter, SearchScope.Subtree, "sAMAccountName", "objectClass")
                { TimeLimit = TimeSpan.FromSeconds(5), SizeLimit = limit };
            try
            {
                return ((SearchResponse)connection.SendRequest(request)).Entries.Cast<SearchResultEntry>()
                    .Select(entry => DirectoryAccount.From(entry.DistinguishedName, Values(entry, "sAMAccountName"), Values(entry, "objectClass")))
                    .ToList();
            }
            catch (DirectoryOperationException exception) when (exception.Response?.ResultCode == ResultCode.SizeLimitExceeded || exception.Response?.ResultCode == ResultCode.TimeLimitExceeded)
            {
                throw new DirectorySearchLimitException(exception);
            }
        }

        /// <summary>
        /// Returns null when the entry lacks the attribute, which From takes as no values.
        /// </summary>
        private static IEnumerable<string> Values(SearchResultEntry entry, string name)
        {
            return entry.Attributes[name]?.GetValues(typeof(string)).Cast<string>();
        }
    }
}
