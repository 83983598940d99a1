/*
 * Bridges a Java SQL cache dependency object to .NET. The static constructor resolves the Java
 * class and its getter and setter handles once, and each instance method calls one of those
 * handles on the wrapped Java object. Getters turn Java strings into .NET strings and Java enum
 * objects into integers through JDependencyUtil and JSQLCacheDependencyUtil. GetCommandParams
 * walks the Java parameter map key by key to build a dictionary of SqlCmdParams. Setters go the
 * other way: they wrap strings in JUTFString, look up Java enum objects, and skip the Java call
 * when the input or its Java counterpart is null.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Dependencies;
using System;
using System.Collections.Generic;
using System.Data;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
  /// <summary>
  /// Wraps a Java SqlCacheDependency; it mirrors the Oracle wrapper but carries many more parameter
  /// fields.
  /// </summary>
  internal class JSqlCacheDependency : Net.JObject
  {
    /// <summary>
    /// These handles are static, so every instance shares them, and each method lookup below is
    /// made on this class handle.
    /// </summary>
    private static readonly Net.JClass _sqlCacheDependency;
    private static readonly JConstructor _ctr;

    private static readonly JMethod _getConnectionString;
    private static readonly JMethod _getCommandText;
    private static readonly JMethod _getCommandType;
    private static readonly JMethod _getCommandParams;

    private static readonly JMethod _setConnectionString;
    private static readonly JMethod _setCommandText;
    private static readonly JMethod _setCommandType;
    private static readonly JMethod _setCommandParams;

    /// <summary>
    /// Each lookup pairs a Java method name with its JNI type descriptor. For example,
    /// "(Ljava/lang/String;)V" takes one String and returns void, and "()Ljava/util/Map;" takes
    /// nothing and returns a Map. A descriptor must match the Java signature exactly for the method
    /// to be found.
    /// </summary>
    static JSqlCacheDependency()
    {
      _sqlCacheDependency = Net.JClass.ForName("com/alachisoft/ncache/runtime/dependencies/SqlCacheDependency");
      _ctr = _sqlCacheDependency.GetConstructor();
      _getConnectionString = _sqlCacheDependency.GetMethod("getConnectionString", "()Ljava/lang/String;");
      _getCommandText = _sqlCacheDependency.GetMethod("getCommandText", "()Ljava/lang/String;");
      _getCommandType = _sqlCacheDependency.GetMethod("getCommandType", "()Lcom/alachisoft/ncache/runtime/dependencies/CommandType;");
      _getCommandParams = _sqlCacheDependency.GetMethod("getCommandParams", "()Ljava/util/Map;");

      _setConnectionString = _sqlCacheDependency.GetMethod("setConnectionString", "(Ljava/lang/String;)V");
      _setCommandText = _sqlCacheDependency.GetMethod("setCommandText", "(Ljava/lang/String;)V");
      _setCommandType = _sqlCacheDependency.GetMethod("setCommandType", "(Lcom/alachisoft/ncache/runtime/dependencies/CommandType;)V");
      _setCommandParams = _sqlCacheDependency.GetMethod("setCommandParams", "(Ljava/util/Map;)V");
    }

    /// <summary>
    /// The parameterless constructor creates a new Java SqlCacheDependency through the resolved
    /// constructor. The other wraps an existing Java object without checking its class.
    /// </summary>
    public JSqlCacheDependency() : base(_ctr) { }
    public JSqlCacheDependency(JObject other) : base(other) { }

    public string GetConnectionString()
    {
      // A null Java string maps to a null .NET string rather than an empty one; GetCommandText
      // follows the same rule.
      Net.JObject connectionStringObj = _getConnectionString.CallObject(this);
      if (connectionStringObj == null)
        return null;
      return JUTFString.toString(connectionStringObj);
    }

    public string GetCommandText()
    {
      Net.JObject commandTextObj = _getCommandText.CallObject(this);
      if (commandTextObj == null)
        return null;
      return JUTFString.toString(commandTextObj);
    }

    /// <summary>
    /// Returns -1 when no command type is set.
    /// </summary>
    public int GetCommandType()
    {
      Net.JObject commandTypeObj = _getCommandType.CallObject(this);
      if (commandTypeObj == null)
        return -1;
      return JDependencyUtil.GetCommandTypeInfo(commandTypeObj);
    }

    /// <summary>
    /// Null map or key set gives null; an empty map gives an empty dictionary.
    /// </summary>
    public Dictionary<string, SqlCmdParams> GetCommandParams()
    {
      // The dictionary is allocated before the null checks, so it is simply discarded when either
      // check returns null.
      Dictionary<string, SqlCmdParams> cmdParams = new Dictionary<string, SqlCmdParams>();
      JHashMap jCommandParams = _getCommandParams.CallHashMap(this);

      if (jCommandParams == null)
        return null;
      Net.JSet entries = jCommandParams.KeySet();

      if (entries == null)
        return null;
      // The size is read once before iterating; if the set yields fewer keys than that, the result
      // has fewer entries and no error is raised.
      int count = entries.Size();
      JIterator iter = entries.Iterator();

      // The HasNext check guards against the iterator ending before the size taken at the start.
      for (int i = 0; i < count; i++)
      {
        if (iter.HasNext())
        {
          Net.JObject key = iter.Next();
          // The value is wrapped as JSqlCmdParams without a type check, so a value of another Java
          // class fails only on the first getter below.
          JSqlCmdParams sqlCmdParamsObj = new JSqlCmdParams(jCommandParams.Get(key));
          SqlCmdParams cmdParam = new SqlCmdParams();

          #region [ Fill SqlDependency params ]
          // Enum-like fields (type, direction, compare options and source version) are converted
          // to integers by JSQLCacheDependencyUtil and cast to the .NET enums. Each is copied only
          // when its Java value is non-null, so a missing field keeps the SqlCmdParams default.
          Net.JObject paramsType = sqlCmdParamsObj.GetCmdParamsType();
          if (paramsType != null)
          {
            cmdParam.Type = (CmdParamsType)JSQLCacheDependencyUtil.GetCmdParamsTypeInfo(paramsType);
          }

          Net.JObject direction = sqlCmdParamsObj.GetSqlParameterDirection();
          if (direction != null)
          {
            cmdParam.Direction = (SqlParamDirection)JSQLCacheDependencyUtil.GetSqlParamDirectionInfo(direction);
          }

          Net.JObject compareInfo = sqlCmdParamsObj.GetCompareInfo();
          if (compareInfo != null)
          {
            cmdParam.CompareInfo = (SqlCmpOptions)JSQLCacheDependencyUtil.GetSqlCmpOptionsInfo(compareInfo);
          }

          Net.JObject srcVersion = sqlCmdParamsObj.GetSourceVersion();
          if (srcVersion != null)
          {
            cmdParam.SourceVersion = (SqlDataRowVersion)JSQLCacheDependencyUtil.GetSqlDataRowVersionInfo(srcVersion);
          }

          Net.JObject value = sqlCmdParamsObj.GetValue();
          if (value != null)
          {
            // Value and SqlValue come back as strings no matter which Java type they held.
            cmdParam.Value = Net.JUTFString.toString(value);
          }

          // Unlike the enum and value fields above, these are assigned straight from the getters
          // with no null check, so whatever a getter returns replaces the default.
          cmdParam.IsNullable = sqlCmdParamsObj.GetIsNullable();
          cmdParam.LocaleID = sqlCmdParamsObj.GetLocaleId();
          cmdParam.Offset = sqlCmdParamsObj.Getoffset();
          cmdParam.Precision = sqlCmdParamsObj.GetPrecision();
          cmdParam.Scale = sqlCmdParamsObj.GetScale();
          cmdParam.Size = sqlCmdParamsObj.GetSize();
          cmdParam.SourceColumn = sqlCmdParamsObj.GetSourceColumn();
          cmdParam.SourceColumnNullMapping = sqlCmdParamsObj.GetSourceColumnNullMapping();

          Net.JObject sqlValue = sqlCmdParamsObj.GetSqlValue();
          if (sqlValue != null)
          {
            cmdParam.SqlValue = Net.JUTFString.toString(sqlValue);
          }

          cmdParam.TypeName = sqlCmdParamsObj.GetTypeName();
          cmdParam.UdtTypeName = sqlCmdParamsObj.GetUdtTypeName();
          #endregion

          // Java map keys are distinct, so Add can only throw if two different Java keys convert
          // to the same string.
          cmdParams.Add(Net.JUTFString.toString(key), cmdParam);
        }
      }

      return cmdParams;
    }

    /// <summary>
    /// Null inputs are skipped, so these setters can only assign a value, never clear one.
    /// </summary>
    internal void SetConnectionString(String connectionString)
    {
      if (connectionString != null)
      {
        _setConnectionString.CallVoid(this, new JUTFString(connectionString));
      }
    }

    internal void SetCommandText(String commandText)
    {
      if (commandText != null)
      {
        _setCommandText.CallVoid(this, new JUTFString(commandText));
      }
    }

    internal void SetCommandType(CommandType commandType)
    {
      // The cast passes the enum's numeric value. If JDependencyUtil has no Java counterpart for
      // it, the call is skipped and the Java object keeps its previous command type.
      Net.JObject commandTypeObj = JDependencyUtil.GetCommandType((int)commandType);
      if (commandTypeObj != null)
      {
        _setCommandType.CallVoid(this, commandTypeObj);
      }
    }

    /// <summary>
    /// The map is built in full and then set in one call, so the Java object never holds a
    /// half-filled parameter map.
    /// </summary>
    internal void SetCommandParams(Dictionary<string, SqlCmdParams> commandParams)
    {
      if (commandParams != null)
      {
        // An empty dictionary still yields an empty Java map, which replaces any parameters set
        // earlier.
        JHashMap jCommandParams = new JHashMap();

        foreach (KeyValuePair<string, SqlCmdParams> cmdParams in commandParams)
        {
          // Each entry gets a fresh Java parameter object, and every field is copied without a
          // null check here.
          JSqlCmdParams jCmdParams = new JSqlCmdParams();

          #region [ Set JSqlCmdParams values ]
          jCmdParams.SetCmdParamsType(cmdParams.Value.Type);
          jCmdParams.SetSqlParameterDirection(cmdParams.Value.Direction);
          jCmdParams.SetValue(cmdParams.Value.Value);
          jCmdParams.SetSize(cmdParams.Value.Size);
          jCmdParams.SetIsNullable(cmdParams.Value.IsNullable);
          jCmdParams.SetLocaleId(cmdParams.Value.LocaleID);
          // Setoffset calls Java setOffset, while the getter uses getoffset; the two names differ
          // only in case.
          jCmdParams.Setoffset(cmdParams.Value.Offset);
          jCmdParams.SetPrecision(cmdParams.Value.Precision);
          jCmdParams.SetScale(cmdParams.Value.Scale);
          jCmdParams.SetSourceColumn(cmdParams.Value.SourceColumn);
          jCmdParams.SetSourceColumnNullMapping(cmdParams.Value.SourceColumnNullMapping);
          jCmdParams.SetSqlValue(cmdParams.Value.SqlValue);
          jCmdParams.SetTypeName(cmdParams.Value.TypeName);
          jCmdParams.SetUdtTypeName(cmdParams.Value.UdtTypeName);
          // This copies SrcVersion, but reading back fills SourceVersion, so the two property
          // names must refer to the same value for a round trip to hold.
          jCmdParams.SetSourceVersion(cmdParams.Value.SrcVersion);
          jCmdParams.SetCompareInfo(cmdParams.Value.CompareInfo);
          #endregion

          // Dictionary keys are unique, so each .NET entry becomes exactly one entry in the Java
          // map.
          jCommandParams.Put(new Net.JUTFString(cmdParams.Key), jCmdParams);
        }
        _setCommandParams.CallVoid(this, jCommandParams);
      }
    }
  }
}
