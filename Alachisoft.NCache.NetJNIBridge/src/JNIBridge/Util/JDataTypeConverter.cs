/*
 * Maps Java type names, given as strings, through two independent switch tables. One table gives
 * the matching .NET full type name. The other replaces Java primitive names, scalar or array, with
 * the names of their boxed java.lang wrapper classes. Both compare the whole string exactly and
 * case-sensitively, so names must arrive in the dotted, bracket-suffixed form the cases use, such
 * as "java.lang.String[]", not as a JNI descriptor. Neither keeps state, and neither calls into
 * Java.
 */
using System;

namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JDataTypeConverter
    {
        /// <summary>
        /// Returns the .NET type name, or the literal "unknown" for anything not listed, including
        /// null, generic or multi-dimensional names. For example "long[]" gives "System.Int64[]",
        /// while "long[][]" falls through to the default.
        /// </summary>
        public static String ConvertJavaDataTypeToDotNetDataType(string javaDataType)
        {
            String dataType = null;
            switch (javaDataType)
            {
                case "java.lang.String":
                    dataType = "System.String";
                    break;
                case "int":
                    dataType = "System.Int32";
                    break;
                case "long":
                    dataType = "System.Int64";
                    break;
                case "float":
                    dataType = "System.Single";
                    break;
                // "decimal" and "decimal[]" are accepted as inputs here and map to System.Decimal;
                // the wrapper-class table below has no case for them.
                case "decimal":
                    dataType = "System.Decimal";
                    break;
                case "double":
                    dataType = "System.Double";
                    break;
                case "short":
                    dataType = "System.Int16";
                    break;
                case "byte":
                    dataType = "System.Byte";
                    break;
                case "char":
                    dataType = "System.Char";
                    break;
                case "boolean":
                    dataType = "System.Boolean";
                    break;
                // Only one-dimensional arrays of the listed element types are matched; an array of
                // any other class name returns "unknown".
                case "java.lang.String[]":
                    dataType = "System.String[]";
                    break;
                case "int[]":
                    dataType = "System.Int32[]";
                    break;
                case "long[]":
                    dataType = "System.Int64[]";
                    break;
                case "float[]":
                    dataType = "System.Single[]";
                    break;
                case "decimal[]":
                    dataType = "System.Decimal[]";
                    break;
                case "double[]":
                    dataType = "System.Double[]";
                    break;
                case "short[]":
                    dataType = "System.Int16[]";
                    break;
                case "byte[]":
                    dataType = "System.Byte[]";
                    break;
                case "char[]":
                    dataType = "System.Char[]";
                    break;
                case "boolean[]":
                    dataType = "System.Boolean[]";
                    break;
                // Only these exact concrete class names match; an interface name such as
                // java.util.List or java.util.Map, or another implementation class, gives
                // "unknown".
                case "java.util.ArrayList":
                    dataType = "System.Collections.ArrayList";
                    break;
                case "java.util.HashMap":
                    dataType = "System.Collections.Hashtable";
                    break;
                case "java.util.Date":
                    dataType = "System.DateTime";
                    break;
                default:
                    dataType = "unknown";
                    break;
            }
            return dataType;
        }

        /// <summary>
        /// Returns the wrapper class name for a primitive or primitive array and passes every other
        /// input through unchanged, so repeated calls give the same result. For example "int" gives
        /// "java.lang.Integer", and passing that back returns "java.lang.Integer" again. A null
        /// input reaches the default case and comes back as null.
        /// </summary>
        public static String ConvertJavaPrimitivesToClasses(string javaDataType)
        {
            String dataType = null;
            switch (javaDataType)
            {
                case "int":
                    dataType = "java.lang.Integer";
                    break;
                case "long":
                    dataType = "java.lang.Long";
                    break;
                case "float":
                    dataType = "java.lang.Float";
                    break;
                case "double":
                    dataType = "java.lang.Double";
                    break;
                case "short":
                    dataType = "java.lang.Short";
                    break;
                case "byte":
                    dataType = "java.lang.Byte";
                    break;
                case "char":
                    dataType = "java.lang.Character";
                    break;
                case "boolean":
                    dataType = "java.lang.Boolean";
                    break;
                // Array names map element by element to arrays of the wrapper class, so "int[]"
                // becomes "java.lang.Integer[]" and not a single wrapper type.
                case "int[]":
                    dataType = "java.lang.Integer[]";
                    break;
                case "long[]":
                    dataType = "java.lang.Long[]";
                    break;
                case "float[]":
                    dataType = "java.lang.Float[]";
                    break;
                case "double[]":
                    dataType = "java.lang.Double[]";
                    break;
                case "short[]":
                    dataType = "java.lang.Short[]";
                    break;
                case "byte[]":
                    dataType = "java.lang.Byte[]";
                    break;
                case "char[]":
                    // The result uses "Character", matching the scalar char mapping above.
                    dataType = "java.lang.Character[]";
                    break;
                case "boolean[]":
                    dataType = "java.lang.Boolean[]";
                    break;
                // Names that are not primitives here, such as "java.lang.String" or "decimal", are
                // returned exactly as given.
                default:
                    dataType = javaDataType;
                    break;
            }
            return dataType;
        }
    }
}
