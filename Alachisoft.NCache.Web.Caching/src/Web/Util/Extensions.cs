/*
 * Converts client API values into what the legacy callbacks take. Removal reasons are matched by
 * name, write-behind results become a one-entry table, and event arguments are copied by cache
 * name and event type.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Caching;
using OldCaching = Alachisoft.NCache.Web.Caching;

namespace Alachisoft.NCache.Web.Util
{
    /// <summary>Turns what the client API reports into what the old callbacks take.</summary>
    static class Extensions
    {
        internal static OldCaching.CacheItemRemovedReason GetCacheOldtemRemovedReason(Client.CacheItemRemovedReason reason)
        {
            // The reasons are matched by member name, not number, so a client reason with no
            // legacy member of the same name makes Enum.Parse throw ArgumentException.
            return (OldCaching.CacheItemRemovedReason)Enum.Parse(typeof(OldCaching.CacheItemRemovedReason), reason.ToString());
        }

        internal static IDictionary ConvertToLegacyCallbackResult(string key, WriteBehindOpResult result)
        {
            Hashtable table = new Hashtable();
            table[key] = result.Status;
            return table;
        }

        internal static OldCaching.CacheEventArg GetOldCacheEventArg(Client.CacheEventArg arg)
        {
            return new OldCaching.CacheEventArg(arg.CacheName, arg.EventType);
        }

        internal static OldCaching.CQEventArg GetOldCQEventArg(Client.CQEventArg arg)
        {
            return new OldCaching.CQEventArg(arg.CacheName, arg.EventType);
        }
    }
}
