/*
 * Mirrors a Java OracleCacheDependency object for .NET code, moving its connection string, command
 * text, command type and named command parameters across JNI. The static constructor resolves the
 * Java class, its constructor and eight accessors once, and the instance methods call them on the
 * wrapped Java object. Getters translate Java strings and enums back into .NET values.
 * GetCommandParams rebuilds a dictionary of OracleCmdParams from the Java map, using
 * JOracleCmdParams to reach each entry. Setters do the reverse and skip the Java call when given
 * null or an unmapped enum, which leaves that Java field unchanged.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Dependencies;
using System;
using System.Collections.Generic;
using System.Data;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
  internal class JOracleCacheDependency : Net.JObject
  {
    private static readonly Net.JClass _oracleCacheDependency;
    private static readonly JConstructor _ctr;

    private static readonly JMethod _getConnectionString;
    private static readonly JMethod _getCommandText;
    private static readonly JMethod _getCommandType;
    private static readonly JMethod _getCommandParams;

    private static readonly JMethod _setConnectionString;
    private static readonly JMethod _setCommandText;
    private static readonly JMethod _setCommandType;
    private static readonly JMethod _setCommandParams;

    static JOracleCacheDependency()
    {
      _oracleCacheDependency = Net.JClass.ForName("com/alachisoft/ncache/runtime/dependencies/OracleCacheDependency");
      _ctr = _oracleCacheDependency.GetConstructor();
      _getConnectionString = _oracleCacheDependency.GetMethod("getConnectionString", "()Ljava/lang/String;");
      _getCommandText = _oracleCacheDependency.GetMethod("getCommandText", "()Ljava/lang/String;");
      _getCommandType = _oracleCacheDependency.GetMethod("getCommandType", "()Lcom/alachisoft/ncache/runtime/dependencies/CommandType;");
      _getCommandParams = _oracleCacheDependency.GetMethod("getCommandParams", "()Ljava/util/Map;");

      _setConnectionString = _oracleCacheDependency.GetMethod("setConnectionString", "(Ljava/lang/String;)V");
      _setCommandText = _oracleCacheDependency.GetMethod("setCommandText", "(Ljava/lang/String;)V");
      _setCommandType = _oracleCacheDependency.GetMethod("setCommandType", "(Lcom/alachisoft/ncache/runtime/dependencies/CommandType;)V");
      _setCommandParams = _oracleCacheDependency.GetMethod("setCommandParams", "(Ljava/util/Map;)V");
    }

    public JOracleCacheDependency() : base(_ctr) { }
    /// <summary>
    /// Wraps an existing Java object rather than constructing a new one.
    /// </summary>
    public JOracleCacheDependency(JObject other) : base(other) { }

    public string GetConnectionString()
    {
      Net.JObject connectionStringObj = _getConnectionString.CallObject(this);
      if (connectionStringObj == null)
        return null;
      // A non-null Java string is decoded into a .NET string, while a null Java result stays null
      // rather than being converted.
      return JUTFString.toString(connectionStringObj);
    }

    public string GetCommandText()
    {
      Net.JObject commandTextObj = _getCommandText.CallObject(this);
      if (commandTextObj == null)
        return null;
      return JUTFString.toString(commandTextObj);
    }

    public int GetCommandType()
    {
      Net.JObject commandTypeObj = _getCommandType.CallObject(this);
      // -1 stands for a command type that is missing on the Java side.
      if (commandTypeObj == null)
        return -1;
      return JDependencyUtil.GetCommandTypeInfo(commandTypeObj);
    }

    public Dictionary<string, OracleCmdParams> GetCommandParams()
    {
      // The dictionary is created up front but is returned only if both the Java map and its key
      // set are non-null. Otherwise null is returned, so callers must handle null separately from
      // an empty Java map, which yields an empty dictionary.
      Dictionary<string, OracleCmdParams> cmdParams = new Dictionary<string, OracleCmdParams>();
      JHashMap jCommandParams = _getCommandParams.CallHashMap(this);

      if (jCommandParams == null)
        return null;
      Net.JSet entries = jCommandParams.KeySet();

      if (entries == null)
        return null;
      int count = entries.Size();
      JIterator iter = entries.Iterator();

      // The loop is bounded by the key-set size and also checks HasNext, so it stops at whichever
      // limit comes first. For example, a map with 3 entries runs 3 times and fetches each
      // parameter with Get(key).
      for (int i = 0; i < count; i++)
      {
        if (iter.HasNext())
        {
          Net.JObject key = iter.Next();
          JOracleCmdParams oracleCmdParamsObj = new JOracleCmdParams(jCommandParams.Get(key));
          OracleCmdParams cmdParam = new OracleCmdParams();
          // Type, direction and value are each copied only when Java returns non-null; otherwise
          // the OracleCmdParams keeps whatever its constructor set.
          Net.JObject paramsType = oracleCmdParamsObj.GetType();
          if (paramsType != null)
          {
            cmdParam.Type = (OracleCmdParamsType)JOracleDependencyUtil.GetOracleCmdParamsTypeInfo(paramsType);
          }
          Net.JObject direction = oracleCmdParamsObj.GetDirection();
          if (direction != null)
          {
            cmdParam.Direction = (OracleParameterDirection)JOracleDependencyUtil.GetOracleParameterDirectionInfo(direction);
          }
          Net.JObject value = oracleCmdParamsObj.GetValue();
          if (value != null)
          {
            // The value always comes back as a .NET string, whatever .NET type it had when it was
            // set, so an int 12 stored through SetCommandParams reads back as "12".
            cmdParam.Value = Net.JUTFString.toString(value);
          }

          // Each key is stored in its .NET string form, which matches the JUTFString keys that
          // SetCommandParams puts into the map.
          cmdParams.Add(Net.JUTFString.toString(key), cmdParam);
        }
      }

      return cmdParams;
    }

    internal void SetConnectionString(String connectionString)
    {
      // A null argument leaves the Java connection string untouched rather than clearing it.
      if (connectionString != null)
      {
        _setConnectionString.CallVoid(this, new Net.JUTFString(connectionString));
      }
    }

    internal void SetCommandText(String commandText)
    {
      if (commandText != null)
      {
        _setCommandText.CallVoid(this, new Net.JUTFString(commandText));
      }
    }

    internal void SetCommandType(CommandType commandType)
    {
      // The enum is passed as an int so JDependencyUtil can map it to the Java CommandType
      // constant; when that mapping gives null, setCommandType is not called.
      Net.JObject commandTypeObj = JDependencyUtil.GetCommandType((int)commandType);
      if (commandTypeObj != null)
      {
        _setCommandType.CallVoid(this, commandTypeObj);
      }
    }

    internal void SetCommandParams(Dictionary<string, OracleCmdParams> commandParams)
    {
      if (commandParams != null)
      {
        // A new Java HashMap is filled and then handed over in a single setCommandParams call. A
        // null dictionary skips the call, and an empty dictionary sends an empty map.
        JHashMap jCommandParams = new JHashMap();

        foreach (KeyValuePair<string, OracleCmdParams> cmdParams in commandParams)
        {
          // Each entry becomes a new Java OracleCmdParams keyed by a Java string. The entry value
          // must be non-null because its Type, Value and Direction are read.
          JOracleCmdParams jCmdParams = new JOracleCmdParams();
          jCmdParams.SetType(cmdParams.Value.Type);
          jCmdParams.SetValue(cmdParams.Value.Value);
          jCmdParams.SetDirection(cmdParams.Value.Direction);
          jCommandParams.Put(new Net.JUTFString(cmdParams.Key), jCmdParams);
        }
        _setCommandParams.CallVoid(this, jCommandParams);
      }
    }
  }
}
