// Stand-in for LdapForNet's native constants (the library is not served): the search scopes and
// session options its callers name.
namespace LdapForNet.Native
{
    public static class Native
    {
        public enum LdapSearchScope
        {
            LDAP_SCOPE_BASE = 0,
            LDAP_SCOPE_SUBTREE = 2
        }

        public enum LdapOption
        {
            LDAP_OPT_TIMELIMIT = 0x04,
            LDAP_OPT_NETWORK_TIMEOUT = 0x5005
        }
    }
}
