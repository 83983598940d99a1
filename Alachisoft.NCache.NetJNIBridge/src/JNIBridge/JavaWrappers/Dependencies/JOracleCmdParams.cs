/*
 * Wraps a Java OracleCmdParams object, which holds the type, direction and value of one Oracle
 * command parameter, for use by JOracleCacheDependency. Getters return the raw Java objects,
 * leaving the caller to convert them with JOracleDependencyUtil or JUTFString. Setters take .NET
 * enums and values and convert them before calling Java. Method handles are resolved once in the
 * static constructor and shared by every instance.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Dependencies;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
  internal class JOracleCmdParams : Net.JObject
  {
    private static readonly Net.JClass _oracleCmdParms;
    private static readonly JConstructor _ctr;
    /// <summary>
    /// Each JNI lookup needs the exact descriptor, so these enum and Object types must match the
    /// Java class's declared signatures.
    /// </summary>
    private static readonly JMethod _getType;
    private static readonly JMethod _getDirection;
    private static readonly JMethod _getValue;

    private static readonly JMethod _setType;
    private static readonly JMethod _setDirection;
    private static readonly JMethod _setValue;

    static JOracleCmdParams()
    {
      _oracleCmdParms = Net.JClass.ForName("com/alachisoft/ncache/runtime/dependencies/OracleCmdParams");
      _ctr = _oracleCmdParms.GetConstructor();
      _getType = _oracleCmdParms.GetMethod("getType", "()Lcom/alachisoft/ncache/runtime/dependencies/OracleCmdParamsType;");
      _getDirection = _oracleCmdParms.GetMethod("getDirection", "()Lcom/alachisoft/ncache/runtime/dependencies/OracleParameterDirection;");
      _getValue = _oracleCmdParms.GetMethod("getValue", "()Ljava/lang/Object;");

      _setType = _oracleCmdParms.GetMethod("setType", "(Lcom/alachisoft/ncache/runtime/dependencies/OracleCmdParamsType;)V");
      _setDirection = _oracleCmdParms.GetMethod("setDirection", "(Lcom/alachisoft/ncache/runtime/dependencies/OracleParameterDirection;)V");
      _setValue = _oracleCmdParms.GetMethod("setValue", "(Ljava/lang/Object;)V");
    }

    public JOracleCmdParams() : base(_ctr) { }
    /// <summary>
    /// Wraps a parameter object that already exists in Java, such as one taken from the map in
    /// JOracleCacheDependency.GetCommandParams.
    /// </summary>
    public JOracleCmdParams(Net.JObject other) : base(other) { }

    /// <summary>
    /// Shares its name with object.GetType but hides it, so a call made through a JOracleCmdParams
    /// reference returns the Java enum object instead of a .NET Type.
    /// </summary>
    public Net.JObject GetType()
    {
      return _getType.CallObject(this);
    }

    public Net.JObject GetDirection()
    {
      return _getDirection.CallObject(this);
    }

    public Net.JObject GetValue()
    {
      // The result can be any Java object; JOracleCacheDependency reads it as a string.
      return _getValue.CallObject(this);
    }

    /// <summary>
    /// The setter returns void in Java and is invoked through CallVoid.
    /// </summary>
    public void SetType(OracleCmdParamsType type)
    {
      _setType.CallVoid(this, JOracleDependencyUtil.GetOracleCmdParamsType(type));
    }

    public void SetDirection(OracleParameterDirection direction)
    {
      // The .NET enum is mapped to its Java OracleParameterDirection constant before the call.
      _setDirection.CallVoid(this, JOracleDependencyUtil.GetOracleParameterDirection(direction));
    }

    /// <summary>
    /// A Java object or null is passed on as it is; any other .NET value is sent as its invariant
    /// text, the Java string that GetValue's readers take back.
    /// </summary>
    public void SetValue(object value)
    {
      _setValue.CallObject(this, value == null || value is Net.JObject ? value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }
  }
}
