/*
 * Calls static Java helpers for type checks and decimal conversion from .NET. The static
 * constructor resolves the Java class once and caches its no-argument constructor and each static
 * method handle, and the public static methods call those handles with no instance. Decimals cross
 * the boundary as text: GetString reads a Java BigDecimal out as a .NET string, and GetDecimal
 * builds a BigDecimal from a .NET string.
 */
using System.Collections;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.JNIBridge.Util
{
    class JDataTypeUtil : JObject
    {
        static readonly JClass _jDataTypeUtil;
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
            // Cached for the parameterless instance constructor below, which creates a new Java
            // object through it.
            _ctr = _jDataTypeUtil.GetConstructor();
            _getType = _jDataTypeUtil.GetStaticMethod("getType", "(Ljava/lang/Object;)I");
            _getString = _jDataTypeUtil.GetStaticMethod("getStringFromDecimal", "(Ljava/math/BigDecimal;)Ljava/lang/String;");
            _getDecimal = _jDataTypeUtil.GetStaticMethod("getDecimalFromString", "(Ljava/lang/String;)Ljava/math/BigDecimal;");
            _isMinValueChar = _jDataTypeUtil.GetStaticMethod("isCharacterMinValue", "(Ljava/lang/Character;)Z");
            _isStringType = _jDataTypeUtil.GetStaticMethod("isStringType", "(Ljava/lang/Object;)Z");
            // The descriptor takes a String key and an Object value and returns an Object.
            _getMapEntry = _jDataTypeUtil.GetStaticMethod("getMapEntry", "(Ljava/lang/String;Ljava/lang/Object;)"
                                                                    + "Ljava/lang/Object;");
        }

        public JDataTypeUtil() : base(_ctr) { }
        /// <summary>
        /// Builds this wrapper from an existing JObject instead of calling the Java constructor.
        /// </summary>
        public JDataTypeUtil(JObject other) : base(other) { }

        /// <summary>
        ///     Gets the Type of an object that it can be custom type or a primitive type.
        /// </summary>
        /// <param name="obj">The object type</param>
        /// <returns>the type of java object(custom or primitive)</returns>
        public static int GetType(JObject obj)
        {
            return _getType.CallInt(null, obj);
        }

        /// <summary>
        /// Get java decimal as String 
        /// </summary>
        /// <param name="obj">Java decimal</param>
        /// <returns>Decimal String</returns>
        public static string GetString(JObject obj)
        {
            JObject convertedHost = _getString.CallObject(null, obj);
            // A null Java result is returned as null instead of being passed to JUTFString.
            if (convertedHost == null)
            {
                return null;
            }
            return JUTFString.toString(convertedHost);
        }

        /// <summary>
        /// Get native equivalent of .net decimal
        /// </summary>
        /// <param name="value">Decimal value to convert</param>
        /// <returns>Native decimal</returns>
        public static JObject GetDecimal(string value)
        {
            // The .NET string is wrapped as a Java string first, because the Java method's
            // descriptor takes a String.
            return _getDecimal.CallObject(null, new JUTFString(value));
        }

        public static bool IsCharMinValue(JObject value)
        {
            // The descriptor takes a boxed Character, so the argument must refer to a Java
            // Character object.
            return _isMinValueChar.CallBoolean(null, value);
        }

        public static bool IsStringType(JObject value)
        {
            return _isStringType.CallBoolean(null, value);
        }

        public static object GetMapEntry(DictionaryEntry entry)
        {
            // The key and value are passed straight from the DictionaryEntry as call arguments,
            // and the Java result is returned as an untyped object.
            return _getMapEntry.CallObject(null, entry.Key, entry.Value);
        }
    }
}
