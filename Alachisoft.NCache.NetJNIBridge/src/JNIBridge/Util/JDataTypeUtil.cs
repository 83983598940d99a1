/*
 * Wraps a Java DataTypeUtil class so that .NET code can classify Java values and convert between
 * Java BigDecimal and text. The static constructor resolves the class, its no-argument constructor
 * and six static methods once. Each static wrapper then forwards one call across the bridge.
 * Decimal values cross the boundary as strings: GetString turns a BigDecimal into a .NET string,
 * and GetDecimal builds a BigDecimal from one.
 */
using System;
using System.Collections;
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.Util
{
    internal class JDataTypeUtil : JObject
    {
        #region [ Metadata ]

        private static readonly JClass _jDataTypeUtil;
        private static readonly JConstructor _ctr;
        private static readonly JMethod _getType;
        private static readonly JMethod _getString;
        private static readonly JMethod _getDecimal;
        private static readonly JMethod _isMinValueChar;
        private static readonly JMethod _isStringType;
        private static readonly JMethod _getMapEntry;

        static JDataTypeUtil()
        {
            _jDataTypeUtil = JClass.ForName("com/alachisoft/ncache/utility/common/DataTypeUtil");
            _ctr = _jDataTypeUtil.GetConstructor();

            _getType = _jDataTypeUtil.GetStaticMethod("getType", "(Ljava/lang/Object;)I");

            _getString = _jDataTypeUtil.GetStaticMethod("getStringFromDecimal",
                "(Ljava/math/BigDecimal;)Ljava/lang/String;");

            _getDecimal = _jDataTypeUtil.GetStaticMethod("getDecimalFromString",
                "(Ljava/lang/String;)Ljava/math/BigDecimal;");

            _isMinValueChar = _jDataTypeUtil.GetStaticMethod("isCharacterMinValue",
                "(Ljava/lang/Character;)Z");

            _isStringType = _jDataTypeUtil.GetStaticMethod("isStringType",
                "(Ljava/lang/Object;)Z");

            _getMapEntry = _jDataTypeUtil.GetStaticMethod("getMapEntry",
                "(Ljava/lang/String;Ljava/lang/Object;)Ljava/lang/Object;");
        }

        public JDataTypeUtil()
            : base(_ctr)
        {
        }

        public JDataTypeUtil(JObject other)
            : base(other)
        {
        }

        #endregion

        /// <summary>
        /// Returns the Java int type code unchanged; how the codes map to types is defined on the
        /// Java side.
        /// </summary>
        public static Int32 GetType(JObject obj)
        {
            return _getType.CallInt(null, obj);
        }

        public static String GetString(JObject obj)
        {
            JObject string_obj = _getString.CallObject(null, obj);
            // A null Java result is returned as null here, so it never reaches
            // JUTFString.toString.
            if (string_obj == null) return null;

            return JUTFString.toString(string_obj);
        }

        /// <summary>
        /// The .NET string is wrapped as a Java string first because the Java method takes
        /// java.lang.String; the resulting BigDecimal comes back as an untyped JObject.
        /// </summary>
        public static JObject GetDecimal(String value)
        {
            return _getDecimal.CallObject(null, new JUTFString(value));
        }

        /// <summary>
        /// The descriptor (Ljava/lang/Character;)Z takes a boxed Character, so the argument must be
        /// a Java Character object, not a primitive char.
        /// </summary>
        public static Boolean IsCharMinValue(JObject value)
        {
            return _isMinValueChar.CallBoolean(null, value);
        }

        public static Boolean IsStringType(JObject value)
        {
            return _isStringType.CallBoolean(null, value);
        }

        /// <summary>
        /// Passes the entry's key and value as two separate arguments, matching the (String,
        /// Object) descriptor, and returns whatever Java object getMapEntry builds.
        /// </summary>
        public static Object GetMapEntry(DictionaryEntry entry)
        {
            return _getMapEntry.CallObject(null, entry.Key, entry.Value);
        }
    }
}
