/*
 * Config produces the XML text that Start hands to CreateFromConfigString, so most tests only call
 * Start and then Set and Get. Set and Get are a matching pair: both pass the same Flag() bit set
 * and a fresh Context(). Set stores the UTF-8 bytes of a string wrapped in a UserBinaryObject, and
 * Get unwraps the stored array and decodes it back. Each helper builds new objects on every call,
 * so the only state they share is the cache the caller passes in.
 */
using System;
using System.IO;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Tests.Cache
{
    /// <summary>
    /// Starts a local cache from a config.ncconf document the way the service reads it, and
    /// makes calls the way the RESP gateway makes them.
    /// </summary>
    internal static class LocalCacheFixture
    {
        /// <summary>
        /// topology defaults to local-cache, but Start does not pass it, so a cache started through
        /// Start always gets the default. cacheSizeMb becomes the storage cache-size and
        /// cleanInterval the cleanup interval.
        /// </summary>
        public static string Config(string name, int cacheSizeMb = 64, int cleanInterval = 15, string topology = "local-cache")
        {
            // Every cache built here logs to the same folder under the temp directory, whatever
            // its name.
            string logPath = Path.Combine(Path.GetTempPath(), "ncache-tests-logs");
            return
                "<configuration>" +
                "  <cache-config cache-name=\"" + name + "\">" +
                "    <cache-settings inproc=\"False\">" +
                "      <logging enabled=\"True\" trace-errors=\"True\" trace-notices=\"False\" log-path=\"" + logPath + "\"/>" +
                "      <cleanup interval=\"" + cleanInterval + "\"/>" +
                "      <storage type=\"heap\" cache-size=\"" + cacheSizeMb + "\"/>" +
                "      <cache-topology topology=\"" + topology + "\"/>" +
                "    </cache-settings>" +
                "  </cache-config>" +
                "</configuration>";
        }

        public static Caching.Cache Start(string name, int cacheSizeMb = 64, int cleanInterval = 15)
        {
            // The name goes both into the document's cache-name and into the call, and the cache
            // is started before it is returned, so callers can use it at once.
            Caching.Cache cache = Caching.Cache.CreateFromConfigString(Config(name, cacheSizeMb, cleanInterval), name);
            cache.Start();
            return cache;
        }

        public static OperationContext Context()
        {
            return new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        }

        public static BitSet Flag()
        {
            BitSet flag = new BitSet();
            // Bit 128 is set on every flag returned, so an item stored by Set and read by Get
            // carry the same flag.
            flag.SetBit(128);
            return flag;
        }

        public static void Set(Caching.Cache cache, string key, string value, ExpirationHint expiration = null)
        {
            // A null expiration is passed straight through when the caller gives none. The lock
            // mode and context are the same ones Get passes.
            cache.Insert(key, UserBinaryObject.CreateUserBinaryObject(Encoding.UTF8.GetBytes(value), null), expiration,
                null, null, null, null, null, Flag(), null, 0, LockAccessType.IGNORE_LOCK, null, null, Context(), null, null);
        }

        public static string Get(Caching.Cache cache, string key)
        {
            // version, lockId and lockDate only exist because GetGroup takes them by ref; whatever
            // it writes into them is ignored.
            ulong version = 0;
            object lockId = null;
            DateTime lockDate = DateTime.Now;
            CompressedValueEntry entry = cache.GetGroup(key, Flag(), null, null, ref version, ref lockId, ref lockDate,
                TimeSpan.Zero, LockAccessType.IGNORE_LOCK, null, Context());
            // A miss gives null instead of throwing; a hit reverses Set's encoding, so Set of
            // "hello" followed by Get returns "hello".
            return entry == null ? null : Encoding.UTF8.GetString(((UserBinaryObject)entry.Value).GetInternalArray());
        }
    }
}
