/*
 * String helpers that collapse runs of whitespace and apply optional composite-format arguments to
 * message templates.
 */
using System;
using System.Text.RegularExpressions;

namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public static class StringExtension
    {
        /// <summary>
        /// Collapses whitespace, then trims. Example: "  a \t\n b  " becomes " a b " and then "a
        /// b".
        /// </summary>
        public static string TrimAndReduce(this string str)
        {
            return (str.ConvertWhitespacesToSingleSpaces()).Trim();
        }

        public static string ConvertWhitespacesToSingleSpaces(this string value)
        {
            return Regex.Replace(value, @"\s+", " ");
        }

        /// <summary>
        /// With null parameters the template comes back unchanged, braces included; otherwise each
        /// array element fills its own placeholder, so "{0}-{1}" with ["x","y"] gives "x-y".
        /// </summary>
        public static string FormatText(this string message,string[]parameters=null)
        {
            if(parameters==null)
                return message;
            return string.Format(message,parameters);
        }
        public static string FormatText(this string message, string parameter=null)
        {
            if (parameter == null)
                return message;
            return string.Format(message, parameter);
        }
        /// <summary>
        /// string.Format still parses the template even with no arguments: "{{" becomes "{", and a
        /// placeholder such as "{0}" throws FormatException.
        /// </summary>
        public static string FormatText(this string message)
        {
            return string.Format(message);
        }
    }
}
