/*
 * Translates a Java class name to a CLR type name by exact, case-sensitive string match. The fixed
 * table covers the boxed primitives, String, BigDecimal and Date.
 */
namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// The CLR type name of a Java value class; other names come back unchanged.
    /// </summary>
    internal static class JavaClrTypeMapping
    {
        public static string JavaToClr(string javaType)
        {
            switch (javaType)
            {
                case "java.lang.Integer": return "System.Int32";
                case "java.lang.Long": return "System.Int64";
                case "java.lang.Short": return "System.Int16";
                case "java.lang.Byte": return "System.Byte";
                case "java.lang.Character": return "System.Char";
                case "java.lang.Boolean": return "System.Boolean";
                case "java.lang.Float": return "System.Single";
                case "java.lang.Double": return "System.Double";
                case "java.lang.String": return "System.String";
                case "java.math.BigDecimal": return "System.Decimal";
                case "java.util.Date": return "System.DateTime";
                // Unknown names pass through as given, so java.util.ArrayList comes back as
                // java.util.ArrayList. A null input matches no case, reaches this default and
                // returns null.
                default: return javaType;
            }
        }
    }
}
