/*
 * Wraps a Java KeyDependency object through JNI so .NET code can read and set its cache keys,
 * start-after ticks and dependency type. The static constructor looks up the Java class, its
 * no-argument constructor and six accessor methods once. Every instance method then calls one of
 * these cached handles on its own Java object. Getters turn Java results into .NET values, so a
 * null key collection gives null and a null type gives 0. Setters build the matching Java values
 * before making the call.
 */
using System;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
  public class JKeyDependency : Net.JObject
  {
    private static readonly Net.JClass _keyDependency;
    private static readonly JConstructor _ctr;
    private static readonly JMethod _getCacheKeys;
    private static readonly JMethod _getStartAfterTicks;
    private static readonly JMethod _getKeyDependencyType;

    private static readonly JMethod _setCacheKeys;
    private static readonly JMethod _setStartAfterTicks;
    private static readonly JMethod _setKeyDependencyType;

    static JKeyDependency()
    {
      // JNI class names use slashes instead of dots, and a descriptor such as "()J" means a method
      // with no arguments that returns a Java long.
      _keyDependency = Net.JClass.ForName("com/alachisoft/ncache/runtime/dependencies/KeyDependency");
      _ctr = _keyDependency.GetConstructor();
      _getCacheKeys = _keyDependency.GetMethod("getCacheKeys", "()Ljava/util/Collection;");
      _getStartAfterTicks = _keyDependency.GetMethod("getStartAfterTicks", "()J");
      _getKeyDependencyType =
        _keyDependency.GetMethod("getKeyDependencyType", "()Lcom/alachisoft/ncache/runtime/dependencies/KeyDependencyType;");

      _setCacheKeys = _keyDependency.GetMethod("setCacheKeys", "(Ljava/util/Collection;)V");
      _setStartAfterTicks = _keyDependency.GetMethod("setStartAfterTicks", "(J)V");
      _setKeyDependencyType =
        _keyDependency.GetMethod("setKeyDependencyType",
                                 "(Lcom/alachisoft/ncache/runtime/dependencies/KeyDependencyType;)V");
    }

    public JKeyDependency() : base(_ctr)
    {
    }

    /// <summary>
    /// Wraps an already existing Java object instead of constructing a new one on the Java side.
    /// </summary>
    public JKeyDependency(Net.JObject other) : base(other)
    {
    }

    public string[] GetCacheKeys()
    {
      Net.JObject jarrayListObj = _getCacheKeys.CallObject(this);

      if (jarrayListObj == null)
        return null;
      // The returned Java collection is wrapped as a JArrayList so it can be converted to a .NET
      // string array.
      return DotNetJavaUtility.ConvertJArrayListToStringArray(new JArrayList(jarrayListObj));
    }

    public long GetStartAfterTicks()
    {
      return _getStartAfterTicks.CallLong(this);
    }

    public int GetKeyDependencyType()
    {
      Net.JObject keyDependencyObj = _getKeyDependencyType.CallObject(this);
      if (keyDependencyObj != null)
      {
        return JEnumUtil.GetKeyDependencyTypeValue(keyDependencyObj);
      }
      // 0 is returned when Java has no type set, so a caller cannot tell it apart from a type
      // whose mapped value is 0.
      return 0;
    }

    public void SetStartAfterTicks(long ticks)
    {
      _setStartAfterTicks.CallVoid(this, ticks);
    }

    public void SetKeyDependencyType(KeyDependencyType type)
    {
      Net.JObject keyDepType = JEnumUtil.GetKeyDependencyType(type);
      // If the .NET enum value has no Java counterpart, no call is made and the Java object keeps
      // its current type.
      if (keyDepType != null)
      {
        _setKeyDependencyType.CallVoid(this, keyDepType);
      }
    }

    public void SetCacheKeys(String[] keys)
    {
      var tempKeys = new JArrayList();
      // keys must be non-null because its Length is read. Each key is copied in order into a new
      // Java ArrayList as a Java string, so {"a","b"} reaches setCacheKeys as a two-element list
      // in one call.
      for (int i = 0; i < keys.Length; i++)
      {
        tempKeys.Add(new JUTFString(keys[i]));
      }
      _setCacheKeys.CallVoid(this, tempKeys);
    }
  }
}
