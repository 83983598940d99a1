using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Pooling;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Config.Dom;
using Type = System.Type;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.BinaryProtocol.Dependencies;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>What the client protocol's messages carry, as the cache keeps it.</summary>
    internal static class ProtobufHelper
    {
        /// <summary>
        /// The expiration of an item from its ticks (absolute: UTC ticks of the moment; sliding: the
        /// idle span); without either, the cache's enabled default expiration, if any. Key
        /// dependencies are refused: this cache keeps no dependency hints.
        /// </summary>
        public static ExpirationHint GetExpirationHintObj(PoolManager poolManager, ExpirationPolicy policy, Dependency dependency, long absExpiration,
            long sldExpiration, bool isResync, string resyncProviderName, string key)
        {
            if (dependency != null && dependency.keys.Count > 0)
                throw new OperationFailedException("The item '" + key + "' names key dependencies, which this cache does not support.");

            if (absExpiration != 0)
                return FixedExpiration.Create(poolManager, new DateTime(absExpiration, DateTimeKind.Utc));
            if (sldExpiration != 0)
                return IdleExpiration.Create(poolManager, new TimeSpan(sldExpiration));
            if (policy != null && policy.AbsoluteExpiration.DefaultEnabled)
                return FixedExpiration.Create(poolManager, DateTime.UtcNow.AddSeconds(policy.AbsoluteExpiration.Default));
            if (policy != null && policy.SlidingExpiration.DefaultEnabled)
                return IdleExpiration.Create(poolManager, TimeSpan.FromSeconds(policy.SlidingExpiration.Default));
            return null;
        }

        /// <summary>
        /// The hint of the dependency an item was sent with (the runtime's binary form): a custom
        /// dependency is made by the cache's provider it names, alone or inside an aggregate; other
        /// kinds are refused, as this cache keeps no hints for them.
        /// </summary>
        public static ExpirationHint GetDependencyHint(Caching.Cache cache, string key, byte[] dependency)
        {
            if (dependency == null || dependency.Length == 0)
                return null;
            Span<byte> buffer = dependency;
            return cache.GetDependencyHint(key, DependencyTypesHelper.DeserializeDependency(ref buffer));
        }

        /// <summary>Tags as the cache's query info holds them: the type and the list of tags.</summary>
        public static Hashtable GetHashtableFromTagInfoObj(TagInfo tagInfo)
        {
            Hashtable tags = new Hashtable();
            tags["type"] = tagInfo.type;
            tags["tags-list"] = new ArrayList(tagInfo.tags);
            return tags;
        }

        public static Hashtable GetHashtableFromNamedTagInfoObjFromDotNet(NamedTagInfo namedTagInfo)
        {
            return GetNamedTags(namedTagInfo, false);
        }

        public static Hashtable GetHashtableFromNamedTagInfoObjFromJava(NamedTagInfo namedTagInfo)
        {
            return GetNamedTags(namedTagInfo, true);
        }

        /// <summary>Named tags: the type and each name with its value, read from text as its type names it.</summary>
        private static Hashtable GetNamedTags(NamedTagInfo namedTagInfo, bool javaTypes)
        {
            Hashtable values = new Hashtable();
            for (int i = 0; i < namedTagInfo.names.Count; i++)
            {
                Type type = javaTypes ? JavaType(namedTagInfo.types[i]) : Type.GetType(namedTagInfo.types[i], true);
                values[namedTagInfo.names[i]] = Convert.ChangeType(namedTagInfo.vals[i], type, CultureInfo.InvariantCulture);
            }
            Hashtable namedTags = new Hashtable();
            namedTags["type"] = namedTagInfo.type;
            namedTags["named-tags-list"] = values;
            return namedTags;
        }

        private static Type JavaType(string name)
        {
            switch (name)
            {
                case "java.lang.Integer": return typeof(int);
                case "java.lang.Long": return typeof(long);
                case "java.lang.Short": return typeof(short);
                case "java.lang.Byte": return typeof(byte);
                case "java.lang.Double": return typeof(double);
                case "java.lang.Float": return typeof(float);
                case "java.lang.Boolean": return typeof(bool);
                case "java.lang.Character": return typeof(char);
                case "java.util.Date": return typeof(DateTime);
                default: return typeof(string);
            }
        }
    }
}
