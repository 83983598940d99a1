/*
 * Data holder pairing a user name with Type and DN strings.
 */
using System;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    public class LdapUser
    {
        public string UserName { get; set; }

        public string Type { get; set; }
        public string DN { get; set; }
    }
}
