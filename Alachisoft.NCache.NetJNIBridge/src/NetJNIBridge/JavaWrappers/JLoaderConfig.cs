/*
 * Wraps a Java loader-configuration object so .NET code can read and write its settings through
 * JNI. The static constructor resolves the Java class's no-argument constructor and each getter
 * and setter once, by name and JNI type signature, and every instance then calls those shared
 * handles against its own Java reference. Integers and booleans pass straight through. Strings are
 * converted with JUTFString in both directions. The two map-valued settings are copied entry by
 * entry between .NET dictionaries and Java hash maps. Setters for strings skip null or empty
 * input, so they cannot clear a value that is already set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.NetJNIBridge;
using Alachisoft.NCache.NetJNIBridge.Util;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    public class JLoaderConfig : JObject
    {
        /// <summary>
        /// C# runs this field initializer before the static constructor body, so every lookup below
        /// can use the class handle.
        /// </summary>
        private static readonly JClass _loaderConfig = JClass.ForName("Alachisoft/NCache/Common/CacheLoader/LoaderConfig");
        private static readonly JConstructor _ctr;
        private static readonly JMethod _setRetries, _setRetryInterval, _setRefreshInterval, _setRefreshOnEvent, _setEnabled, _setAssembly, _setClassName, _setFullName;
        private static readonly JMethod _setTagList, _setTag, _setEnableTags, _setStartupParams, _setUserName, _setPassword, _setUserContext, _setToLoad;
        private static readonly JMethod _getRetries, _getRetryInterval, _getRefreshInterval, _getRefreshOnEvent, _getEnabled, _getAssembly, _getClassName, _getFullName;
        private static readonly JMethod _getTagList, _getTag, _getToLoad, _getEnableTags, _getStartupParams, _getUserName, _getPassword, _getUserContext;
        /// <summary>
        /// Signatures use JNI descriptor form: "(I)V" takes an int and returns void, "(Z)V" takes a
        /// boolean, and "()Ljava/lang/String;" takes nothing and returns a string. Each name and
        /// descriptor must match the Java method exactly for the lookup to resolve.
        /// </summary>
        static JLoaderConfig()
        {
            _ctr = _loaderConfig.GetConstructor();
            _setRetries = _loaderConfig.GetMethod("setRetries", "(I)V");
            _setRetryInterval = _loaderConfig.GetMethod("setRetryInterval", "(I)V");
            _setRefreshInterval = _loaderConfig.GetMethod("setRefreshInterval", "(I)V");
            _setRefreshOnEvent = _loaderConfig.GetMethod("setRefreshOnEvent", "(Z)V");
            _setEnabled = _loaderConfig.GetMethod("setEnabled", "(Z)V");
            _setAssembly = _loaderConfig.GetMethod("setAssembly", "(Ljava/lang/String;)V");
            _setClassName = _loaderConfig.GetMethod("setClassName", "(Ljava/lang/String;)V");
            _setFullName = _loaderConfig.GetMethod("setFullName", "(Ljava/lang/String;)V");
            _setTagList = _loaderConfig.GetMethod("setTagsList", "(Ljava/util/Map;)V");
            _setTag = _loaderConfig.GetMethod("setTag", "(Ljava/lang/String;)V");
            _setEnableTags = _loaderConfig.GetMethod("setEnableTags", "(Z)V");
            _setToLoad = _loaderConfig.GetMethod("setToLoad", "(Z)V");
            _setStartupParams = _loaderConfig.GetMethod("setStartupParams", "(Ljava/util/Map;)V");
            _setUserName = _loaderConfig.GetMethod("setUserName", "(Ljava/lang/String;)V");
            _setPassword = _loaderConfig.GetMethod("setPassword", "(Ljava/lang/String;)V");
            _setUserContext = _loaderConfig.GetMethod("setUserContext", "(Ljava/lang/Object;)V");
            _getRetries = _loaderConfig.GetMethod("getRetries", "()I");
            _getRetryInterval = _loaderConfig.GetMethod("getRetryInterval", "()I");
            _getRefreshInterval = _loaderConfig.GetMethod("getRefreshInterval", "()I");
            _getRefreshOnEvent = _loaderConfig.GetMethod("getRefreshOnEvent", "()Z");
            _getEnabled = _loaderConfig.GetMethod("getEnabled", "()Z");
            _getAssembly = _loaderConfig.GetMethod("getAssembly", "()Ljava/lang/String;");
            _getClassName = _loaderConfig.GetMethod("getClassName", "()Ljava/lang/String;");
            _getFullName = _loaderConfig.GetMethod("getFullName", "()Ljava/lang/String;");
            _getTag = _loaderConfig.GetMethod("getTag", "()Ljava/lang/String;");
            _getToLoad = _loaderConfig.GetMethod("getToLoad", "()Z");
            _getTagList = _loaderConfig.GetMethod("getTagsList", "()Ljava/util/Map;");
            _getEnableTags = _loaderConfig.GetMethod("getEnableTags", "()Z");
            _getStartupParams = _loaderConfig.GetMethod("getStartupParams", "()Ljava/util/Map;");
            _getUserName = _loaderConfig.GetMethod("getUserName", "()Ljava/lang/String;");
            _getPassword = _loaderConfig.GetMethod("getPassword", "()Ljava/lang/String;");
            _getUserContext = _loaderConfig.GetMethod("getUserContext", "()Ljava/lang/Object;");
        }

        /// <summary>
        /// Creates a new Java object through the no-argument constructor, so every setting starts
        /// at the Java class's own defaults.
        /// </summary>
        public JLoaderConfig()
            : base(_ctr, new object[] { })
        {

        }

        /// <summary>
        /// Wraps an existing Java reference instead of creating one, so reads and writes act on the
        /// object the caller already holds.
        /// </summary>
        public JLoaderConfig(JObject other) : base(other) { }

        public int GetRetries()
        {
            return _getRetries.CallInt(this);
        }

        public int GetRetryInterval()
        {
            return _getRetryInterval.CallInt(this);
        }

        public int GetRefreshInterval()
        {
            return _getRefreshInterval.CallInt(this);
        }

        public bool GetResfreshOnEvent()
        {
            return _getRefreshOnEvent.CallBoolean(this);
        }

        public bool GetEnabled()
        {
            return _getEnabled.CallBoolean(this);
        }

        /// <summary>
        /// A null Java string comes back as null rather than an empty string. The other string
        /// getters follow the same pattern.
        /// </summary>
        public string GetAssembly()
        {
            JObject result = _getAssembly.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        public string GetClassName()
        {
            JObject result = _getClassName.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        public string GetFullName()
        {
            JObject result = _getFullName.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        /// <summary>
        /// Copies the Java map into a new dictionary whose keys are converted to .NET strings,
        /// while the values stay as raw JObject references. If the Java getter returns null, this
        /// returns null. An empty map gives an empty dictionary, so callers can tell the two cases
        /// apart. Entries whose key or value is null are dropped.
        /// </summary>
        public IDictionary<string, object> GetTagList()
        {
            IDictionary<string, object> tagsList = new Dictionary<string, object>();
            JObject result = _getTagList.CallObject(this);
            if (result == null)
            {
                return null;
            }

            // The returned reference is wrapped as a JHashMap so that its key set and get calls
            // are available.
            JHashMap mapTag = new JHashMap(result);

            // Each key is fetched from the iterator and its value is read with a separate get, so
            // the cost is several JNI calls per entry.
            JIterator it = mapTag.KeySet().Iterator();
            while (it.HasNext())
            {
                JObject key = it.Next();
                JObject val = mapTag.Get(key);
                if (key != null && val != null)
                {
                    tagsList.Add(JUTFString.toString(key), val);
                }
            }

            return tagsList;
        }

        public string GetTag()
        {
            JObject result = _getTag.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        public bool GetEnableTags()
        {
            return _getEnableTags.CallBoolean(this);
        }

        public bool GetToLoad()
        {
            return _getToLoad.CallBoolean(this);
        }

        /// <summary>
        /// Walks the map the same way as GetTagList, but values are also converted with JUTFString,
        /// giving a string-to-string dictionary.
        /// </summary>
        public IDictionary<string, string> GetStartupParams()
        {
            IDictionary<string, string> startupParams = new Dictionary<string, string>();
            JObject result = _getStartupParams.CallObject(this);
            if (result == null)
            {
                return null;
            }

            JHashMap mapTag = new JHashMap(result);

            JIterator it = mapTag.KeySet().Iterator();
            while (it.HasNext())
            {
                JObject key = it.Next();
                JObject val = mapTag.Get(key);
                if (key != null && val != null)
                {
                    startupParams.Add(JUTFString.toString(key), JUTFString.toString(val));
                }
            }

            return startupParams;
        }

        public string GetUserName()
        {
            JObject result = _getUserName.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        public string GetPassword()
        {
            JObject result = _getPassword.CallObject(this);
            if (result == null)
            {
                return null;

            }
            return JUTFString.toString(result);
        }

        /// <summary>
        /// Returns the JObject from Java as a plain object, with no conversion applied.
        /// </summary>
        public object GetUserContext()
        {
            return _getUserContext.CallObject(this);
        }

        /// <summary>
        /// The integer and boolean setters pass the value to Java unchanged, with no range check on
        /// this side.
        /// </summary>
        public void SetRetries(int retries)
        {
            _setRetries.CallVoid(this, retries);
        }

        public void SetRetryInterval(int retryInterval)
        {
            _setRetryInterval.CallVoid(this, retryInterval);
        }

        public void SetRefreshInterval(int refreshInterval)
        {
            _setRefreshInterval.CallVoid(this, refreshInterval);

        }

        public void SetRefreshOnEvent(bool refreshOnEvent)
        {
            _setRefreshOnEvent.CallVoid(this, refreshOnEvent);
        }

        public void SetEnabled(bool enabled)
        {
            _setEnabled.CallVoid(this, enabled);
        }

        /// <summary>
        /// Null or empty input makes no Java call, so the previous value stays. For example,
        /// SetAssembly("") after SetAssembly("a.dll") leaves "a.dll". The other string setters
        /// below behave the same way.
        /// </summary>
        public void SetAssembly(string assembly)
        {
            if (!string.IsNullOrEmpty(assembly))
                _setAssembly.CallVoid(this, new JUTFString(assembly));
        }

        public void SetClassName(string className)
        {
            if (!string.IsNullOrEmpty(className))
                _setClassName.CallVoid(this, new JUTFString(className));
        }

        public void SetFullName(string fullName)
        {
            if (!string.IsNullOrEmpty(fullName))
                _setFullName.CallVoid(this, new JUTFString(fullName));
        }

        public void SetTag(string tag)
        {
            if (!string.IsNullOrEmpty(tag))
                _setTag.CallVoid(this, new JUTFString(tag));
        }

        public void SetToLoad(bool toLoad)
        {
            _setToLoad.CallVoid(this, toLoad);
        }

        /// <summary>
        /// Builds a fresh Java hash map and replaces the Java tag list with it. Only two kinds of
        /// value are copied: a null value is put as a Java null, and a byte[] is wrapped in a
        /// JByteArray. Entries with any other value type are left out. For example, {a: null, b:
        /// byte[2], c: 5} yields a map with keys a and b. A null dictionary makes no call and
        /// leaves the existing list.
        /// </summary>
        public void SetTagList(IDictionary<string, object> tagList)
        {
            if (tagList != null)
            {
                JHashMap map = new JHashMap();
                foreach (KeyValuePair<string, object> kvp in tagList)
                {
                    if (kvp.Value == null)
                    {
                        map.Put(new JUTFString(kvp.Key.ToString()), null);
                    }
                    else if (kvp.Value is byte[])
                    {
                        map.Put(new JUTFString(kvp.Key.ToString()), new JByteArray((byte[])kvp.Value));
                    }
                }
                _setTagList.CallVoid(this, map);
            }
        }

        public void SetEnableTags(bool enableTags)
        {
            _setEnableTags.CallVoid(this, enableTags);
        }

        /// <summary>
        /// Copies only entries whose key and value are both non-empty. For example, {x: "1", y: ""}
        /// sends a map holding just x. An empty or fully filtered dictionary still sends an empty
        /// map, which replaces what Java held. A null dictionary makes no call.
        /// </summary>
        public void SetStartupParams(IDictionary<string, string> startupParams)
        {
            if (startupParams != null)
            {
                JHashMap map = new JHashMap();
                foreach (string key in startupParams.Keys)
                {
                    String value = "";
                    // TryGetValue looks up the key currently being enumerated, so it finds a value
                    // for every key. Only the emptiness checks decide whether an entry is copied.
                    if (!string.IsNullOrEmpty(key) && startupParams.TryGetValue(key, out value))
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            map.Put(new JUTFString(key), new JUTFString(value));
                        }
                    }
                }
                _setStartupParams.CallVoid(this, map);
            }
        }

        public void SetUserName(string userName)
        {
            if (!string.IsNullOrEmpty(userName))
                _setUserName.CallVoid(this, new JUTFString(userName));
        }

        public void SetPassword(string password)
        {
            if (!string.IsNullOrEmpty(password))
                _setPassword.CallVoid(this, new JUTFString(password));
        }

        /// <summary>
        /// Unlike the string setters, this passes the argument to CallVoid as given, including
        /// null, with no filtering or conversion.
        /// </summary>
        public void SetUserContext(object userContext)
        {
            _setUserContext.CallVoid(this, userContext);
        }
    }
}
