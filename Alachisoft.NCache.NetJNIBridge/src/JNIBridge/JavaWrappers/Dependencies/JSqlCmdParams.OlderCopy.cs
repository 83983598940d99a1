/*
 * Wraps a Java SqlCmdParams object so that .NET code can read and write its properties through
 * JNI. The static constructor looks up the Java class, its constructor, and one getter and one
 * setter handle per property, and every instance method calls one of those shared handles on the
 * wrapped Java object. String results are converted from Java strings with JUTFString. Enum-typed
 * setters first translate the .NET enum into its Java counterpart through JSQLCacheDependencyUtil.
 * The other getters return raw JObject references or primitives.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers.Dependencies
{
    internal class JSqlCmdParams : JObject
    {
        /// <summary>
        /// Runs once, before first use, so every wrapper shares the same handles. Each lookup needs
        /// the exact Java method name and JNI descriptor: '()I' returns int, '()Z' boolean, '()B'
        /// byte, and 'L...;' an object of that class. For example, getSourceColumn is
        /// '()Ljava/lang/String;', so its wrapper reads it with CallObject.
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
            // Names are matched exactly as written, so the lowercase 'getoffset' here and
            // 'setoffset' below must match the Java class's own spelling.
            _getoffset = _sqlCmdParms.GetMethod("getoffset", "()I");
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
        /// <summary>
        /// Hands the no-argument constructor handle from the static constructor to the JObject
        /// base, which gives a new Java-side object.
        /// </summary>
        public JSqlCmdParams() : base(_ctr)
        {
        }

        /// <summary>
        /// Wraps an existing Java object reference without creating a new instance; the handles
        /// only apply if that object is of the Java SqlCmdParams class.
        /// </summary>
        public JSqlCmdParams(JObject other) : base(other)
        {
        }

        /// <summary>
        /// Returns the Java enum object as a raw JObject; unlike SetCmdParamsType, no conversion
        /// back to a .NET enum happens here.
        /// </summary>
        public JObject GetCmdParamsType()
        {
            return _getCmdParamsType.CallObject(this);
        }

        public JObject GetSqlParameterDirection()
        {
            return _getSqlParameterDirection.CallObject(this);
        }

        /// <summary>
        /// The Java value comes back unconverted, so callers unwrap it themselves; GetSqlValue
        /// works the same way.
        /// </summary>
        public JObject GetValue()
        {
            return _getValue.CallObject(this);
        }

        public int GetSize()
        {
            return _getSize.CallInt(this);
        }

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
            // The '()B' descriptor makes this a Java byte, read with CallByte and narrowed to a
            // .NET byte by the cast.
            return (byte)_getPrecision.CallByte(this);
        }

        public byte GetScale()
        {
            return (byte)_getScale.CallByte(this);
        }

        public string GetSourceColumn()
        {
            // Java may return null; the check gives C# null instead of passing a null reference to
            // JUTFString, and GetTypeName and GetUdtTypeName follow the same pattern.
            JObject returnObject = _getSourceColumn.CallObject(this);
            if (returnObject == null)
                return null;
            return JUTFString.toString(returnObject);
        }

        public bool GetSourceColumnNullMapping()
        {
            return _getSourceColumnNullMapping.CallBoolean(this);
        }

        public JObject GetSqlValue()
        {
            return _getSqlValue.CallObject(this);
        }

        public string GetTypeName()
        {
            JObject returnObject = _getTypeName.CallObject(this);
            if (returnObject == null)
                return null;
            return JUTFString.toString(returnObject);
        }

        public string GetUdtTypeName()
        {
            JObject returnObject = _getUdtTypeName.CallObject(this);
            if (returnObject == null)
                return null;
            return JUTFString.toString(returnObject);
        }

        public JObject GetSourceVersion()
        {
            return _getSourceVersion.CallObject(this);
        }

        public JObject GetCompareInfo()
        {
            return _getCompareInfo.CallObject(this);
        }

        /// <summary>
        /// _setCmdParamsType and _setSqlParameterDirection are assigned in the static
        /// constructor like the other method handles.
        /// </summary>
        public void SetCmdParamsType(Runtime.Dependencies.CmdParamsType cmdParametersType)
        {
            // The .NET enum is mapped to the matching Java CmdParamsType object first, because the
            // setter's descriptor expects that Java type.
            _setCmdParamsType.CallVoid(this, JSQLCacheDependencyUtil.GetCmdParamsType(cmdParametersType));
        }

        public void SetSqlParameterDirection(Runtime.Dependencies.SqlParamDirection parameterDirection)
        {
            _setSqlParameterDirection.CallVoid(this, JSQLCacheDependencyUtil.GetSqlParamDirection(parameterDirection));
        }

        public void SetValue(object value)
        {
            // The argument goes to CallVoid unchanged; this wrapper does no conversion of its own.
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

        public void SetPrecision(byte precision)
        {
            // Passed as a byte to match the '(B)V' descriptor of setPrecision.
            _setPrecision.CallVoid(this, precision);
        }

        public void SetScale(byte scale)
        {
            _setScale.CallVoid(this, scale);
        }

        public void SetSourceColumn(string sourceColumn)
        {
            // A null argument skips the Java call, so the Java property keeps its earlier value
            // rather than becoming null; SetTypeName and SetUdtTypeName act the same way.
            if(sourceColumn != null)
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

        public void SetTypeName(string typeName)
        {
            if(typeName != null)
            _setTypeName.CallVoid(this, typeName);
        }

        public void SetUdtTypeName(string udtTypeName)
        {
            if(udtTypeName != null)
            _setUdtTypeName.CallVoid(this, udtTypeName);
        }
        
        public void SetSourceVersion(Runtime.Dependencies.SqlDataRowVersion sourceVersion)
        {
            // Converted to the Java SqlDataRowVersion object that the setter's descriptor
            // requires.
            _setSourceVersion.CallVoid(this, JSQLCacheDependencyUtil.GetSqlDataRowVersion(sourceVersion));
        }
        

        public void SetCompareInfo(Runtime.Dependencies.SqlCmpOptions compareInfo)
        {
            // Converted to the Java SqlCmpOptions object that setCompareInfo's descriptor
            // requires.
            _setCompareInfo.CallVoid(this, JSQLCacheDependencyUtil.GetSqlCmpOptions(compareInfo));
        }
        #region Fields
        /// <summary>
        /// Static and readonly: assigned only in the static constructor and shared by every
        /// JSqlCmdParams instance, so lookups happen once.
        /// </summary>
        static readonly JClass _sqlCmdParms;
        static readonly JConstructor _ctr;
        /// <summary>
        /// Getter handles; each one's return descriptor decides which Call variant its wrapper
        /// uses.
        /// </summary>
        static readonly JMethod _getCmdParamsType, _getSqlParameterDirection, _getValue, _getSize, _getIsNullable, _getLocaleId,
                            _getoffset, _getPrecision, _getScale, _getSourceColumn, _getSourceColumnNullMapping, _getSqlValue, 
                            _getTypeName, _getUdtTypeName, _getSourceVersion, _getCompareInfo;
        /// <summary>
        /// Setter handles paired with the getters; each takes one argument and returns void ('V').
        /// </summary>
        static readonly JMethod _setCmdParamsType, _setSqlParameterDirection, _setValue, _setSize, _setIsNullable, _setLocaleId,
                            _setoffset, _setPrecision, _setScale, _setSourceColumn, _setSourceColumnNullMapping, _setSqlValue,
                            _setTypeName, _setUdtTypeName, _setSourceVersion, _setCompareInfo;
        #endregion
    }
}
