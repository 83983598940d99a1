/*
 * Wraps a Java SqlCmdParams object. The static constructor resolves the class, its no-argument
 * constructor and a matching getter and setter per property, and every instance shares them.
 * Getters for object and enum-like properties return the raw Java object. Getters for int, boolean
 * and byte properties return the primitive, and string getters convert Java strings to .NET
 * strings. The four enum setters map the .NET enum to its Java counterpart through
 * JSQLCacheDependencyUtil, while the other setters pass their argument straight to the Java
 * setter.
 */
using Alachisoft.NCache.JNIBridge.Net;

using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Dependencies;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
    internal class JSqlCmdParams : JObject
    {
        private static readonly JClass _sqlCmdParms;
        private static readonly JConstructor _ctr;

        /// <summary>
        /// Getter handles, one per Java property, with return types fixed by the signatures below.
        /// </summary>
        private static readonly JMethod _getCmdParamsType;
        private static readonly JMethod _getSqlParameterDirection;
        private static readonly JMethod _getValue;
        private static readonly JMethod _getSize;
        private static readonly JMethod _getIsNullable;
        private static readonly JMethod _getLocaleId;
        private static readonly JMethod _getoffset;
        private static readonly JMethod _getPrecision;
        private static readonly JMethod _getScale;
        private static readonly JMethod _getSourceColumn;
        private static readonly JMethod _getSourceColumnNullMapping;
        private static readonly JMethod _getSqlValue;
        private static readonly JMethod _getTypeName;
        private static readonly JMethod _getUdtTypeName;
        private static readonly JMethod _getSourceVersion;
        private static readonly JMethod _getCompareInfo;

        /// <summary>
        /// Setter handles, one per getter, each taking the same Java type its getter returns.
        /// </summary>
        private static readonly JMethod _setCmdParamsType;
        private static readonly JMethod _setSqlParameterDirection;
        private static readonly JMethod _setValue;
        private static readonly JMethod _setSize;
        private static readonly JMethod _setIsNullable;
        private static readonly JMethod _setLocaleId;
        private static readonly JMethod _setoffset;
        private static readonly JMethod _setPrecision;
        private static readonly JMethod _setScale;
        private static readonly JMethod _setSourceColumn;
        private static readonly JMethod _setSourceColumnNullMapping;
        private static readonly JMethod _setSqlValue;
        private static readonly JMethod _setTypeName;
        private static readonly JMethod _setUdtTypeName;
        private static readonly JMethod _setSourceVersion;
        private static readonly JMethod _setCompareInfo;

        /// <summary>
        /// Runs once before the type is first used, so lookup cost is paid once per process rather
        /// than per instance.
        /// </summary>
        static JSqlCmdParams()
        {
            _sqlCmdParms = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/SqlCmdParams");
            _ctr = _sqlCmdParms.GetConstructor();

            _getCmdParamsType = _sqlCmdParms.GetMethod("getCmdParamsType", "()Lcom/alachisoft/ncache/runtime/dependencies/CmdParamsType;");
            _getSqlParameterDirection = _sqlCmdParms.GetMethod("getSqlParameterDirection", "()Lcom/alachisoft/ncache/runtime/dependencies/SqlParamDirection;");
            _getValue = _sqlCmdParms.GetMethod("getValue", "()Ljava/lang/Object;");
            _getSize = _sqlCmdParms.GetMethod("getSize", "()I");
            _getIsNullable = _sqlCmdParms.GetMethod("getIsNullable", "()Z");
            _getLocaleId = _sqlCmdParms.GetMethod("getLocaleId", "()I");
            // The Java method is literally named getoffset, and JNI lookup is case-sensitive, so
            // the lowercase spelling must be kept.
            _getoffset = _sqlCmdParms.GetMethod("getoffset", "()I");
            // Precision and scale are Java bytes, signature B, and surface here as .NET byte.
            _getPrecision = _sqlCmdParms.GetMethod("getPrecision", "()B");
            _getScale = _sqlCmdParms.GetMethod("getScale", "()B");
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
            _setLocaleId = _sqlCmdParms.GetMethod("setLocaleId", "(I)V");
            _setoffset = _sqlCmdParms.GetMethod("setoffset", "(I)V");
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

        //Default Constructor
        public JSqlCmdParams() : base(_ctr) { }

        /// <summary>
        /// Wraps a Java SqlCmdParams that already exists instead of constructing a new one.
        /// </summary>
        public JSqlCmdParams(JObject other)
            : base(other)
        {
        }

        /// <summary>
        /// Returns the Java CmdParamsType object unconverted; the caller must map it to a .NET
        /// value.
        /// </summary>
        public JObject GetCmdParamsType()
        {
            JObject obj = _getCmdParamsType.CallObject(this);
            return obj;
        }
        public JObject GetSqlParameterDirection()
        {
            JObject obj = _getSqlParameterDirection.CallObject(this);
            return obj;
        }
        /// <summary>
        /// The value comes back as a Java object with no conversion to a .NET type.
        /// </summary>
        public JObject GetValue()
        {
            JObject obj = _getValue.CallObject(this);
            return obj;
        }
        /// <summary>
        /// Primitive getters return the Java value directly, with no null case to handle.
        /// </summary>
        public int GetSize()
        {
            int val = _getSize.CallInt(this);
            return val;
        }
        public bool GetIsNullable()
        {
            bool val = _getIsNullable.CallBoolean(this);
            return val;
        }
        public int GetLocaleId()
        {
            int val = _getLocaleId.CallInt(this);
            return val;
        }
        public int Getoffset()
        {
            int val = _getoffset.CallInt(this);
            return val;
        }
        public byte GetPrecision()
        {
            byte val = _getPrecision.CallByte(this);
            return val;
        }
        public byte GetScale()
        {
            byte val = _getScale.CallByte(this);
            return val;
        }
        /// <summary>
        /// A Java null becomes a .NET null, so JUTFString.toString is called only on a real string.
        /// </summary>
        public String GetSourceColumn()
        {
            JObject jstr = _getSourceColumn.CallObject(this);

            if (jstr == null)
                return null;

            // Converts the Java string to a .NET string.
            return JUTFString.toString(jstr);
        }
        public bool GetSourceColumnNullMapping()
        {
            bool val = _getSourceColumnNullMapping.CallBoolean(this);
            return val;
        }
        public JObject GetSqlValue()
        {
            JObject obj = _getSqlValue.CallObject(this);
            return obj;
        }
        /// <summary>
        /// Same null handling as GetSourceColumn: a Java null gives null.
        /// </summary>
        public String GetTypeName()
        {
            JObject jstr = _getTypeName.CallObject(this);

            if (jstr == null)
                return null;

            return JUTFString.toString(jstr);
        }
        /// <summary>
        /// Same null handling as GetSourceColumn for the user-defined type name.
        /// </summary>
        public String GetUdtTypeName()
        {
            JObject jstr = _getUdtTypeName.CallObject(this);

            if (jstr == null)
                return null;

            return JUTFString.toString(jstr);
        }
        /// <summary>
        /// Returns the Java SqlDataRowVersion object unconverted.
        /// </summary>
        public JObject GetSourceVersion()
        {
            JObject obj = _getSourceVersion.CallObject(this);
            return obj;
        }
        public JObject GetCompareInfo()
        {
            JObject obj = _getCompareInfo.CallObject(this);
            return obj;
        }

        /// <summary>
        /// The .NET CmdParamsType is mapped to a Java enum object, because the setter signature
        /// takes that Java type and not an int.
        /// </summary>
        public void SetCmdParamsType(CmdParamsType cmdParametersType)
        {
            _setCmdParamsType.CallVoid(this, JSQLCacheDependencyUtil.GetCmdParamsType(cmdParametersType));
        }
        /// <summary>
        /// Maps the .NET direction to its Java SqlParamDirection object before the call.
        /// </summary>
        public void SetSqlParameterDirection(SqlParamDirection parameterDirection)
        {
            _setSqlParameterDirection.CallVoid(this, JSQLCacheDependencyUtil.GetSqlParamDirection(parameterDirection));
        }
        /// <summary>
        /// The object is handed to the Java setter as is; how it crosses to Java is left to
        /// CallVoid.
        /// </summary>
        public void SetValue(object value)
        {
            _setValue.CallVoid(this, value);
        }
        public void SetSize(int size)
        {
            _setSize.CallVoid(this, size);
        }
        public void SetIsNullable(bool isNullable)
        {
            _setIsNullable.CallVoid(this, isNullable);
        }
        public void SetLocaleId(int localeId)
        {
            _setLocaleId.CallVoid(this, localeId);
        }
        public void Setoffset(int offset)
        {
            _setoffset.CallVoid(this, offset);
        }
        /// <summary>
        /// The byte argument matches the B parameter in the setter signature.
        /// </summary>
        public void SetPrecision(byte precision)
        {
            _setPrecision.CallVoid(this, precision);
        }
        public void SetScale(byte scale)
        {
            _setScale.CallVoid(this, scale);
        }
        /// <summary>
        /// A null argument skips the call, so the Java field keeps whatever it held before rather
        /// than being set to null.
        /// </summary>
        public void SetSourceColumn(String sourceColumn)
        {
            if (sourceColumn != null)
                _setSourceColumn.CallVoid(this, sourceColumn);
        }
        public void SetSourceColumnNullMapping(bool sourceColumnNullMapping)
        {
            _setSourceColumnNullMapping.CallVoid(this, sourceColumnNullMapping);
        }
        public void SetSqlValue(object sqlValue)
        {
            _setSqlValue.CallVoid(this, sqlValue);

        }
        /// <summary>
        /// Null is skipped here as in SetSourceColumn.
        /// </summary>
        public void SetTypeName(String typeName)
        {
            if (typeName != null)
                _setTypeName.CallVoid(this, typeName);
        }
        /// <summary>
        /// Null is skipped here as in SetSourceColumn.
        /// </summary>
        public void SetUdtTypeName(String udtTypeName)
        {
            if (udtTypeName != null)
                _setUdtTypeName.CallVoid(this, udtTypeName);
        }
        /// <summary>
        /// Maps the .NET SqlDataRowVersion to its Java enum object before the call.
        /// </summary>
        public void SetSourceVersion(SqlDataRowVersion sourceVersion)
        {
            _setSourceVersion.CallVoid(this, JSQLCacheDependencyUtil.GetSqlDataRowVersion(sourceVersion));
        }
        /// <summary>
        /// Maps the .NET SqlCmpOptions to its Java enum object before the call.
        /// </summary>
        public void SetCompareInfo(SqlCmpOptions compareInfo)
        {
            _setCompareInfo.CallVoid(this, JSQLCacheDependencyUtil.GetSqlCmpOptions(compareInfo));
        }
    }
}
