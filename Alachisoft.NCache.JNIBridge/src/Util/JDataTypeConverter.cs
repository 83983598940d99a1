/*
 * Translates Java type names, given as strings, into other type-name strings by exact matching in
 * switch statements. One method maps Java primitive, array, collection and date names to .NET type
 * names and returns "unknown" for anything it does not list. The other replaces Java primitive
 * names and primitive array names with their boxed wrapper class names and passes every other name
 * through unchanged. Neither method calls into the JVM; both work only on text.
 */
using System;

namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JDataTypeConverter
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so the name must be spelled the way Java writes
        /// it: "java.util.HashMap" gives "System.Collections.Hashtable", while "HashMap" or the
        /// boxed "java.lang.Integer" gives "unknown".
        /// </summary>
        public static string ConvertJavaDataTypeToDotNetDataType(string javaDataType)
        {
            // Starts as "unknown" so that a null input, which skips the switch, also returns
            // "unknown" rather than null.
            string convertedType = "unknown";

            if (javaDataType != null)
            {
                switch (javaDataType)
                {
                    case "java.lang.String":
                        convertedType = "System.String";
                        break;
                    case "int":
                        convertedType = "System.Int32";
                        break;
                    case "long":
                        convertedType = "System.Int64";
                        break;
                    case "float":
                        convertedType = "System.Single";
                        break;
                    case "decimal":
                        convertedType = "System.Decimal";
                        break;
                    case "double":
                        convertedType = "System.Double";
                        break;
                    case "short":
                        convertedType = "System.Int16";
                        break;
                    case "byte":
                        convertedType = "System.Byte";
                        break;
                    case "char":
                        convertedType = "System.Char";
                        break;
                    case "boolean":
                        convertedType = "System.Boolean";
                        break;
                    // Array names are the element name plus "[]", and each maps to the matching
                    // .NET array type; for example, "int[]" becomes "System.Int32[]".
                    case "java.lang.String[]":
                        convertedType = "System.String[]";
                        break;
                    case "int[]":
                        convertedType = "System.Int32[]";
                        break;
                    case "long[]":
                        convertedType = "System.Int64[]";
                        break;
                    case "float[]":
                        convertedType = "System.Single[]";
                        break;
                    case "decimal[]":
                        convertedType = "System.Decimal[]";
                        break;
                    case "double[]":
                        convertedType = "System.Double[]";
                        break;
                    case "short[]":
                        convertedType = "System.Int16[]";
                        break;
                    case "byte[]":
                        convertedType = "System.Byte[]";
                        break;
                    case "char[]":
                        convertedType = "System.Char[]";
                        break;
                    case "boolean[]":
                        convertedType = "System.Boolean[]";
                        break;
                    // Only these concrete collection classes are listed, so an interface name such
                    // as "java.util.List" or "java.util.Map" falls through to the default.
                    case "java.util.ArrayList":
                        convertedType = "System.Collections.ArrayList";
                        break;
                    case "java.util.HashMap":
                        convertedType = "System.Collections.Hashtable";
                        break;
                    // A Java date maps to System.DateTime, so callers see a .NET value type for
                    // it.
                    case "java.util.Date":
                        convertedType = "System.DateTime";
                        break;
                    // Any name not listed above ends up here as "unknown".
                    default:
                        convertedType = "unknown";
                        break;
                }
            }

            return convertedType;
        }

        /// <summary>
        /// Gives the boxed wrapper class for a Java primitive or primitive array name; for example,
        /// "int" becomes "java.lang.Integer" and "char[]" becomes "java.lang.Character[]". Unlike
        /// the method above, it returns an unmatched name as it is, so "java.lang.String" comes
        /// back unchanged and null comes back as null.
        /// </summary>
        public static string ConvertJavaPrimitivesToClasses(string javaDataType)
        {
            // Left null so that a null input, which skips the switch, returns null.
            string convertedType = null;

            if (javaDataType != null)
            {
                switch (javaDataType)
                {
                    case "int":
                        convertedType = "java.lang.Integer";
                        break;
                    case "long":
                        convertedType = "java.lang.Long";
                        break;
                    case "float":
                        convertedType = "java.lang.Float";
                        break;
                    case "double":
                        convertedType = "java.lang.Double";
                        break;
                    case "short":
                        convertedType = "java.lang.Short";
                        break;
                    case "byte":
                        convertedType = "java.lang.Byte";
                        break;
                    case "char":
                        convertedType = "java.lang.Character";
                        break;
                    case "boolean":
                        convertedType = "java.lang.Boolean";
                        break;
                    case "int[]":
                        convertedType = "java.lang.Integer[]";
                        break;
                    case "long[]":
                        convertedType = "java.lang.Long[]";
                        break;
                    case "float[]":
                        convertedType = "java.lang.Float[]";
                        break;
                    case "double[]":
                        convertedType = "java.lang.Double[]";
                        break;
                    case "short[]":
                        convertedType = "java.lang.Short[]";
                        break;
                    case "byte[]":
                        convertedType = "java.lang.Byte[]";
                        break;
                    case "char[]":
                        convertedType = "java.lang.Character[]";
                        break;
                    case "boolean[]":
                        convertedType = "java.lang.Boolean[]";
                        break;
                    // Class names, already-boxed names and anything else pass through unchanged,
                    // including "decimal", which this table does not list.
                    default:
                        convertedType = javaDataType;
                        break;
                }
            }

            return convertedType;
        }
        
    }
}
