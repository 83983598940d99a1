/*
 * Lets .NET code read and write the fields of one Java SqlCmdParams object through JNI. The static
 * constructor looks up the Java class and every getter and setter by name and JNI descriptor once,
 * and each instance method then calls one of those shared handles on the wrapped object. Values
 * going out are translated first: .NET enums become Java objects through JSQLCacheDependencyUtil,
 * strings become JUTFString objects, and other plain .NET values become invariant-culture text.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Dependencies;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
  /// <summary>
  /// Wraps a Java SqlCmdParams; enum and object getters return raw Java objects, while primitive
  /// and string getters convert them.
  /// </summary>
  internal class JSqlCmdParams : Net.JObject
  {
    /// <summary>
    /// All handles are static and readonly, assigned once in the static constructor and shared by
    /// every instance; if any lookup there throws, each later use of the type fails with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly Net.JClass _sqlCmdParms;
    private static readonly JConstructor _ctr;
    private static readonly JMethod _getCmdParamsType;
    private static readonly JMethod _getSqlParameterDirection;
    private static readonly JMethod _getValue;

    private static readonly JMethod _getCompareInfo;
    private static readonly JMethod _getIsNullable;
    private static readonly JMethod _getLocaleId;
    private static readonly JMethod _getoffset;
    private static readonly JMethod _getPrecision;
    private static readonly JMethod _getScale;
    private static readonly JMethod _getSize;
    private static readonly JMethod _getSourceColumn;
    private static readonly JMethod _getSourceColumnNullMapping;
    private static readonly JMethod _getSqlValue;
    private static readonly JMethod _getTypeName;
    private static readonly JMethod _getUdtTypeName;
    private static readonly JMethod _getSourceVersion;

    private static readonly JMethod _setCmdParamsType;
    private static readonly JMethod _setSqlParameterDirection;
    private static readonly JMethod _setValue;
    private static readonly JMethod _setSize;
    private static readonly JMethod _setIsNullable;
    private static readonly JMethod _setLocaleId;
    private static readonly JMethod _setOffset;
    private static readonly JMethod _setPrecision;
    private static readonly JMethod _setScale;
    private static readonly JMethod _setSourceColumn;
    private static readonly JMethod _setSourceColumnNullMapping;
    private static readonly JMethod _setSqlValue;
    private static readonly JMethod _setTypeName;
    private static readonly JMethod _setUdtTypeName;
    private static readonly JMethod _setSourceVersion;
    private static readonly JMethod _setCompareInfo;

    static JSqlCmdParams()
    {
      _sqlCmdParms = Net.JClass.ForName("com/alachisoft/ncache/runtime/dependencies/SqlCmdParams");
      _ctr = _sqlCmdParms.GetConstructor();
      _getCmdParamsType = _sqlCmdParms.GetMethod("getCmdParamsType", "()Lcom/alachisoft/ncache/runtime/dependencies/CmdParamsType;");
      _getSqlParameterDirection = _sqlCmdParms.GetMethod("getSqlParameterDirection", "()Lcom/alachisoft/ncache/runtime/dependencies/SqlParamDirection;");
      _getValue = _sqlCmdParms.GetMethod("getValue", "()Ljava/lang/Object;");
      _getIsNullable = _sqlCmdParms.GetMethod("getIsNullable", "()Z");
      _getLocaleId = _sqlCmdParms.GetMethod("getLocaleId", "()I");
      // Java method names are case-sensitive: the getters use "getoffset" and "getLocaleId", the
      // setters "setOffset" and "setLocaleID".
      _getoffset = _sqlCmdParms.GetMethod("getoffset", "()I");
      // Precision and scale are Java bytes, which are signed; values above 127 change sign when
      // they cross the boundary.
      _getPrecision = _sqlCmdParms.GetMethod("getPrecision", "()B");
      _getScale = _sqlCmdParms.GetMethod("getScale", "()B");
      _getSize = _sqlCmdParms.GetMethod("getSize", "()I");
      _getSourceColumn = _sqlCmdParms.GetMethod("getSourceColumn", "()Ljava/lang/String;");
      _getSourceColumnNullMapping = _sqlCmdParms.GetMethod("getSourceColumnNullMapping", "()Z");
      _getSqlValue = _sqlCmdParms.GetMethod("getSqlValue", "()Ljava/lang/Object;");
      _getTypeName = _sqlCmdParms.GetMethod("getTypeName", "()Ljava/lang/String;");
      _getUdtTypeName = _sqlCmdParms.GetMethod("getUdtTypeName", "()Ljava/lang/String;");
      _getSourceVersion = _sqlCmdParms.GetMethod("getSourceVersion", "()Lcom/alachisoft/ncache/runtime/dependencies/SqlDataRowVersion;");
      _getCompareInfo = _sqlCmdParms.GetMethod("getCompareInfo", "()Lcom/alachisoft/ncache/runtime/dependencies/SqlCmpOptions;");

      _setCmdParamsType = _sqlCmdParms.GetMethod("setCmdParamsType", "(Lcom/alachisoft/ncache/runtime/dependencies/CmdParamsType;)V");
      _setSqlParameterDirection = _sqlCmdParms.GetMethod("setSqlParameterDirection", "(Lcom/alachisoft/ncache/runtime/dependencies/SqlParamDirection;)V");
      _setValue = _sqlCmdParms.GetMethod("setValue", "(Ljava/lang/Object;)V");
      _setSize = _sqlCmdParms.GetMethod("setSize", "(I)V");
      _setIsNullable = _sqlCmdParms.GetMethod("setIsNullable", "(Z)V");
      _setLocaleId = _sqlCmdParms.GetMethod("setLocaleID", "(I)V");
      _setOffset = _sqlCmdParms.GetMethod("setOffset", "(I)V");
      _setPrecision = _sqlCmdParms.GetMethod("setPrecision", "(B)V");
      _setScale = _sqlCmdParms.GetMethod("setScale", "(B)V");
      _setSourceColumn = _sqlCmdParms.GetMethod("setSourceColumn", "(Ljava/lang/String;)V");
      _setSourceColumnNullMapping = _sqlCmdParms.GetMethod("setSourceColumnNullMapping", "(Z)V");
      _setSqlValue = _sqlCmdParms.GetMethod("setSqlValue", "(Ljava/lang/Object;)V");
      _setTypeName = _sqlCmdParms.GetMethod("setTypeName", "(Ljava/lang/String;)V");
      _setUdtTypeName = _sqlCmdParms.GetMethod("setUdtTypeName", "(Ljava/lang/String;)V");
      _setSourceVersion = _sqlCmdParms.GetMethod("setSourceVersion", "(Lcom/alachisoft/ncache/runtime/dependencies/SqlDataRowVersion;)V");
      _setCompareInfo = _sqlCmdParms.GetMethod("setCompareInfo", "(Lcom/alachisoft/ncache/runtime/dependencies/SqlCmpOptions;)V");
    }

    /// <summary>
    /// The first constructor creates a new Java object through its no-argument constructor; the
    /// second wraps the Java object behind an existing wrapper without creating one.
    /// </summary>
    public JSqlCmdParams() : base(_ctr) { }
    public JSqlCmdParams(Net.JObject other) : base(other) { }
    public Net.JObject GetCmdParamsType()
    {
      return _getCmdParamsType.CallObject(this);
    }
    public Net.JObject GetSqlParameterDirection()
    {
      return _getSqlParameterDirection.CallObject(this);
    }
    public Net.JObject GetValue()
    {
      return _getValue.CallObject(this);
    }
    public Net.JObject GetCompareInfo()
    {
      return _getCompareInfo.CallObject(this);
    }
    /// <summary>
    /// Primitive getters return the JNI value directly; a Java boolean or int cannot be null, so no
    /// null check is needed here, unlike the string getters.
    /// </summary>
    public bool GetIsNullable() 
    {
      return _getIsNullable.CallBoolean(this);
    }
    public int GetLocaleId()
    {
      return _getLocaleId.CallInt(this);
    }
    public int Getoffset()
    {
      return _getoffset.CallInt(this);
    }
    public byte GetPrecision()
    {
      return _getPrecision.CallByte(this);
    }
    public byte GetScale()
    {
      return _getScale.CallByte(this);
    }
    public int GetSize()
    {
      return _getSize.CallInt(this);
    }
    public string GetSourceColumn()
    {
      Net.JObject sourceColObj = _getSourceColumn.CallObject(this);
      // The null check comes first so that a Java null string returns .NET null instead of
      // reaching JUTFString.toString; GetTypeName and GetUdtTypeName follow the same steps.
      if (sourceColObj == null)
        return null;
      return JUTFString.toString(sourceColObj);
    }
    public bool GetSourceColumnNullMapping() 
    {
      return _getSourceColumnNullMapping.CallBoolean(this);
    }
    public Net.JObject GetSqlValue()
    {
      return _getSqlValue.CallObject(this);
    }
    public string GetTypeName()
    {
      Net.JObject typeNameObj = _getTypeName.CallObject(this);
      if (typeNameObj == null)
        return null;
      return JUTFString.toString(typeNameObj);
    }
    public string GetUdtTypeName()
    {
      Net.JObject udtTypeNameObj = _getUdtTypeName.CallObject(this);
      if (udtTypeNameObj == null)
        return null;
      return JUTFString.toString(udtTypeNameObj);
    }
    public Net.JObject GetSourceVersion()
    {
      return _getSourceVersion.CallObject(this);
    }


    /// <summary>
    /// The enum setters return void in Java but are invoked through CallObject, with the result
    /// ignored.
    /// </summary>
    public void SetCmdParamsType(CmdParamsType type)
    {
      // JSQLCacheDependencyUtil turns the .NET value into the matching Java CmdParamsType object,
      // the only argument type the Java setter's descriptor accepts.
      _setCmdParamsType.CallObject(this,
        JSQLCacheDependencyUtil.GetCmdParamsType(type));
    }

    public void SetSqlParameterDirection(SqlParamDirection direction)
    {
      _setSqlParameterDirection.CallObject(this,
        JSQLCacheDependencyUtil.GetSqlParamDirection(direction));
    }

    public void SetCompareInfo(SqlCmpOptions options)
    {
      _setCompareInfo.CallObject(this,
        JSQLCacheDependencyUtil.GetSqlCmpOptions(options));
    }

    /// <summary>
    /// A value that is not already a Java object or null is sent as its invariant text.
    /// </summary>
    public void SetValue(object value)
    {
      // For example, the int 42 is sent as the Java string "42" and the double 1.5 as "1.5" under
      // any current culture, where a culture with a comma decimal separator would give "1,5"; a
      // number therefore reaches Java as text, not as a boxed number.
      _setValue.CallObject(this, value == null || value is Net.JObject ? value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public void SetSize(int size)
    {
      _setSize.CallVoid(this, size);
    }

    public void SetIsNullable(bool isNullable)
    {
      _setIsNullable.CallVoid(this, isNullable);
    }

    public void SetLocaleId(int id)
    {
      _setLocaleId.CallVoid(this, id);
    }

    public void Setoffset(int offset)
    {
      _setOffset.CallVoid(this, offset);
    }

    public void SetPrecision(byte precision)
    {
      // Java bytes are signed, so a precision of 200 carries the bit pattern Java reads as -56,
      // while 0 to 127 pass unchanged; SetScale behaves the same.
      _setPrecision.CallVoid(this, precision);
    }

    public void SetScale(byte scale)
    {
      _setScale.CallVoid(this, scale);
    }

    /// <summary>
    /// The string setters always wrap their argument, null included, and do not skip null as the
    /// dependency setters do.
    /// </summary>
    public void SetSourceColumn(String sourceCol)
    {
      // Because the Java setter runs on every call, a later call always replaces the earlier
      // source column; SetTypeName and SetUdtTypeName work the same way.
      _setSourceColumn.CallVoid(this, new Net.JUTFString(sourceCol));
    }

    public void SetSourceColumnNullMapping(bool nullMapping)
    {
      _setSourceColumnNullMapping.CallVoid(this, nullMapping);
    }

    public void SetSqlValue(object value)
    {
      // Uses the same conversion as SetValue but calls through CallVoid; a decimal 12.50m, for
      // instance, goes as "12.50" because decimal keeps its scale in text, and a JObject passes
      // untouched.
      _setSqlValue.CallVoid(this, value == null || value is Net.JObject ? value : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    public void SetTypeName(String typeName)
    {
      _setTypeName.CallVoid(this, new Net.JUTFString(typeName));
    }

    public void SetUdtTypeName(String udtTypeName)
    {
      _setUdtTypeName.CallVoid(this, new Net.JUTFString(udtTypeName));
    }

    public void SetSourceVersion(SqlDataRowVersion version)
    {
      // The .NET row version is mapped to the Java SqlDataRowVersion object the setter's
      // descriptor expects before the call.
      _setSourceVersion.CallObject(this, 
        JSQLCacheDependencyUtil.GetSqlDataRowVersion(version));
    }
  }
}
