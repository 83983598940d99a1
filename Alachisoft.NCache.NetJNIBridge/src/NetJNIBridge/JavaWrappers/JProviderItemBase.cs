/*
 * Reads and writes the shared attributes of a Java provider item through static method handles
 * bound once per type. Getters call the Java getter and either wrap a non-null reference in its
 * matching wrapper, such as JList, JExpiration or JCacheDependency, or convert strings and
 * priorities to .NET values. Setters turn .NET values into Java objects, using helper utilities
 * for enums, dependencies and named tags, and pass them to the Java setter.
 */
using Alachisoft.NCache.JNIBridge.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// Wraps the Java ProviderItemBase, the part that cache items and data-structure items of Java
    /// providers share: group, priority, resync options, tags, expiration, dependency and named
    /// tags.
    /// </summary>
    public class JProviderItemBase : JObject
    {
        static readonly JClass _providerItemBase = JClass.ForName("com/alachisoft/ncache/runtime/datasourceprovider/ProviderItemBase");
        static readonly JMethod _getGroup = _providerItemBase.GetMethod("getGroup", "()Ljava/lang/String;");
        static readonly JMethod _getItemPriority = _providerItemBase.GetMethod("getItemPriority", "()Lcom/alachisoft/ncache/runtime/CacheItemPriority;");
        static readonly JMethod _getResyncOptions = _providerItemBase.GetMethod("getResyncOptions", "()Lcom/alachisoft/ncache/runtime/caching/ResyncOptions;");
        static readonly JMethod _getTags = _providerItemBase.GetMethod("getTags", "()Ljava/util/List;");
        static readonly JMethod _getExpiration = _providerItemBase.GetMethod("getExpiration", "()Lcom/alachisoft/ncache/runtime/caching/expiration/Expiration;");
        static readonly JMethod _getDependency = _providerItemBase.GetMethod("getDependency", "()Lcom/alachisoft/ncache/runtime/dependencies/CacheDependency;");
        static readonly JMethod _getNamedTags = _providerItemBase.GetMethod("getNamedTags", "()Lcom/alachisoft/ncache/runtime/caching/NamedTagsDictionary;");
        static readonly JMethod _setGroup = _providerItemBase.GetMethod("setGroup", "(Ljava/lang/String;)V");
        static readonly JMethod _setItemPriority = _providerItemBase.GetMethod("setItemPriority", "(Lcom/alachisoft/ncache/runtime/CacheItemPriority;)V");
        static readonly JMethod _setResyncOptions = _providerItemBase.GetMethod("setResyncOptions", "(Lcom/alachisoft/ncache/runtime/caching/ResyncOptions;)V");
        static readonly JMethod _setTags = _providerItemBase.GetMethod("setTags", "(Ljava/util/List;)V");
        static readonly JMethod _setExpiration = _providerItemBase.GetMethod("setExpiration", "(Lcom/alachisoft/ncache/runtime/caching/expiration/Expiration;)V");
        static readonly JMethod _setDependency = _providerItemBase.GetMethod("setDependency", "(Lcom/alachisoft/ncache/runtime/dependencies/CacheDependency;)V");
        static readonly JMethod _setNamedTags = _providerItemBase.GetMethod("setNamedTags", "(Lcom/alachisoft/ncache/runtime/caching/NamedTagsDictionary;)V");

        public JProviderItemBase(JObject other) : base(other)
        {
        }

        public string GetGroup()
        {
            JObject group = _getGroup.CallObject(this);
            // Java strings come back as a JObject and are converted with JUTFString; a Java null
            // stays a .NET null.
            return group == null ? null : JUTFString.toString(group);
        }

        /// <summary>
        /// The cache's number for the Java priority; an item without one gets Default.
        /// </summary>
        public int GetItemPriority()
        {
            JObject priority = _getItemPriority.CallObject(this);
            // Because a Java null maps to Default's number, callers cannot tell an unset priority
            // from an explicit Default.
            return priority == null ? (int)CacheItemPriority.Default : JCacheItemPriorityUtil.GetCacheItemPriorityInfo(priority);
        }

        public JResyncOptions GetResyncOptions()
        {
            JObject options = _getResyncOptions.CallObject(this);
            return options == null ? null : new JResyncOptions(options);
        }

        public JList GetTags()
        {
            JObject tags = _getTags.CallObject(this);
            return tags == null ? null : new JList(tags);
        }

        public JExpiration GetExpiration()
        {
            JObject expiration = _getExpiration.CallObject(this);
            // The reference is only wrapped here; its type and span are read later through
            // GetExpirationType and GetExpireAfter.
            return expiration == null ? null : new JExpiration(expiration);
        }

        public JCacheDependency GetDependency()
        {
            JObject dependency = _getDependency.CallObject(this);
            // The result is the base wrapper; an aggregate dependency's parts are reached through
            // GetDependencies on it.
            return dependency == null ? null : new JCacheDependency(dependency);
        }

        public JNamedTagsDictionary GetNamedTagsDictionary()
        {
            JObject namedTags = _getNamedTags.CallObject(this);
            return namedTags == null ? null : new JNamedTagsDictionary(namedTags);
        }

        public void SetGroup(string group)
        {
            // A null group reaches Java as null, not as a wrapped string.
            _setGroup.CallVoid(this, group == null ? null : new JUTFString(group));
        }

        public void SetItemPriority(CacheItemPriority priority)
        {
            // The .NET enum is turned into the Java enum object before the call. No null check is
            // needed, since the parameter is a value type.
            _setItemPriority.CallVoid(this, JCacheItemPriorityUtil.GetCacheItemPriority(priority));
        }

        public void SetResyncOptions(bool resyncOnExpiration, string providerName)
        {
            // Builds a fresh Java ResyncOptions from both values on every call; the provider name
            // may be null.
            _setResyncOptions.CallVoid(this, new JResyncOptions(resyncOnExpiration, providerName));
        }

        /// <summary>
        /// Null tags are left out; no tags give a Java null.
        /// </summary>
        public void SetTags(Tag[] tags)
        {
            // A non-null array whose entries are all null still yields an empty, non-null list,
            // unlike a null array.
            JArrayList list = null;
            if (tags != null)
            {
                list = new JArrayList();
                foreach (Tag tag in tags)
                    if (tag != null)
                        list.Add(new JTag(tag.TagName));
            }
            _setTags.CallVoid(this, list);
        }

        public void SetExpiration(Expiration expiration)
        {
            JExpiration jExpiration = null;
            // Only the type and the span travel to Java. The type goes through JEnumUtil, and the
            // span is sent as its tick count, so 30 seconds becomes 300,000,000 ticks.
            if (expiration != null)
                jExpiration = new JExpiration(JEnumUtil.GetExpirationType(expiration.Type), new JTimeSpan(expiration.ExpireAfter.Ticks));
            _setExpiration.CallVoid(this, jExpiration);
        }

        public void SetDependency(CacheDependency dependency)
        {
            // JDependencyFactory builds the Java dependency from the .NET one; a null dependency
            // is passed through without calling it.
            _setDependency.CallVoid(this, dependency == null ? null : JDependencyFactory.GetJCacheDependency(dependency));
        }

        public void SetNamedTags(NamedTagsDictionary namedTags)
        {
            // Unlike the other setters, null handling is left to CreateJNamedTagsDictionary.
            _setNamedTags.CallVoid(this, DotNetJavaUtility.CreateJNamedTagsDictionary(namedTags));
        }
    }
}
