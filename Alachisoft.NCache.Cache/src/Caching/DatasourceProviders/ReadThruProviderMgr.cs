using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;

namespace Alachisoft.NCache.Caching.DatasourceProviders
{
    /// <summary>
    /// One read-through provider of a cache: the user's .NET class from the cache's deploy folder,
    /// or a Java class through the JNI bridge, started with the configured parameters.
    /// </summary>
    public class ReadThruProviderMgr : IDisposable
    {
        /// <summary>The flag of values stored as plain bytes, the way every client reads them.</summary>
        private const byte BinaryFlag = 128;

        /// <summary>Set beside <see cref="BinaryFlag"/> when the bytes are a string's UTF-8, as the client sets it.</summary>
        private const byte StringFlag = 64;

        private readonly string _cacheName;

        public ReadThruProviderMgr(string cacheName, Provider provider)
        {
            _cacheName = cacheName;
            ProviderName = provider.ProviderName;
            IsJava = (provider.FullProviderName ?? provider.AssemblyName ?? string.Empty).EndsWith(".jar", StringComparison.OrdinalIgnoreCase);
            DSReader = IsJava ? new JReadThruProvider(provider.ClassName) : LoadDotNetProvider(cacheName, provider);

            Hashtable parameters = new Hashtable();
            foreach (Parameter parameter in provider.Parameters)
                parameters[parameter.Name] = parameter.ParamValue;
            DSReader.Init(parameters, cacheName);
        }

        public string ProviderName { get; }

        public bool IsJava { get; }

        /// <summary>The user's provider.</summary>
        public IReadThruProvider DSReader { get; }

        /// <summary>The item the provider loads for the key, as a cache entry; null when it has none.</summary>
        public CacheEntry ReadThru(string key, CacheRuntimeContext context)
        {
            ProviderCacheItem item = DSReader.LoadFromSource(key);
            if (item == null)
                return null;

            object value = item.GetValue<object>();
            // A client cache's provider hands the item as it is stored behind, bytes with their flags.
            BitSet storedFlag = null;
            if (value is Common.DataSource.ClientCacheItem stored)
            {
                value = stored.Value;
                storedFlag = stored.Flags;
            }
            byte flag = BinaryFlag;
            byte[] data;
            // A Java string or number is stored as its text, the way clients and RESP read values.
            if (value is JObject javaValue)
                value = DotNetJavaUtility.GetStringOrNumberText(javaValue) ?? value;
            if (value is JObject java)
                data = JSerializationUtil.SafeSerialization(java, _cacheName);
            else if (value is byte[] bytes)
                data = bytes;
            else if (value is string text)
            {
                data = Encoding.UTF8.GetBytes(text);
                flag |= StringFlag;
            }
            else
            {
                flag = 0;
                data = CompactBinaryFormatter.ToByteBuffer(value, _cacheName);
            }

            CacheEntry entry = new CacheEntry();
            entry.SyncDependency = (item as InternalProviderCacheItem)?.SyncDependency;
            entry.Value = UserBinaryObject.CreateUserBinaryObject(data);
            entry.Flag = value is byte[] && storedFlag != null ? storedFlag : new BitSet(flag);
            if (item.Expiration != null && item.Expiration.Type == ExpirationType.Absolute)
                entry.ExpirationHint = FixedExpiration.Create(context.FakeObjectPool, DateTime.UtcNow.Add(item.Expiration.ExpireAfter));
            else if (item.Expiration != null && item.Expiration.Type == ExpirationType.Sliding)
                entry.ExpirationHint = IdleExpiration.Create(context.FakeObjectPool, item.Expiration.ExpireAfter);
            ExpirationHint dependency = item.Dependency == null ? null : context.CacheRoot.GetDependencyHint(key, item.Dependency);
            if (dependency != null)
                entry.ExpirationHint = entry.ExpirationHint == null ? dependency : AggregateExpirationHint.Create(context.FakeObjectPool, entry.ExpirationHint, dependency);
            return entry;
        }

        private static IReadThruProvider LoadDotNetProvider(string cacheName, Provider provider)
        {
            return LoadDotNetProvider<IReadThruProvider>(cacheName, provider, "Read-through");
        }

        /// <summary>The user's provider class, from its file in the cache's deploy folder or its assembly by name.</summary>
        internal static T LoadDotNetProvider<T>(string cacheName, Provider provider, string kind) where T : class
        {
            string path = AppUtil.DeployedAssemblyDir + cacheName + Path.DirectorySeparatorChar + provider.FullProviderName;
            Assembly assembly = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(provider.AssemblyName);
            T reader = assembly.CreateInstance(provider.ClassName) as T;
            if (reader == null)
                throw new ConfigurationException(kind + " provider '" + provider.ClassName + "' could not be made from '" + path + "'.");
            return reader;
        }

        public void Dispose()
        {
            DSReader.Dispose();
        }
    }
}
