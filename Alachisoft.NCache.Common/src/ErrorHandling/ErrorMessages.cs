/*
 * Maps error codes to message templates and builds the text for a code and its parameters.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.ErrorHandling
{
    /// <summary>
    /// Text of the error codes the cache reports; {0}, {1}, ... take the given parameters.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// Keys are the literal code numbers. A code that is missing here still gets a message from
        /// the fallback in GetErrorMessage.
        /// </summary>
        private static readonly Dictionary<int, string> _messages = new Dictionary<int, string>
        {
            { 17500, "No server is available to process the request: the cache behind the client cache is not reachable." },
            { 40001, "The cache is full: no space could be made for the item." },
            { 41001, "The operation could not be completed on the member that holds the item." },
            { 43001, "Items the item depends on are not in the cache." },
            { 45013, "Only primitive types, strings and decimals can be added to a HashSet." },
            { 47001, "The cache is full: the data of the persistence store could not all be loaded." },
            { 47002, "The data of the persistence store was not loaded in time." },
        };

        public static string GetErrorMessage(int errorCode, params string[] parameters)
        {
            // For an unknown code, 99 with parameters a and b gives "Error 99: a, b". With null or
            // no parameters it gives "Error 99."
            if (!_messages.TryGetValue(errorCode, out string message))
                return "Error " + errorCode + (parameters != null && parameters.Length > 0 ? ": " + string.Join(", ", parameters) : ".");
            // For a known code, the parameters fill the {n} placeholders through string.Format,
            // which throws if a template names more placeholders than are given. With no
            // parameters the template is returned as it is.
            return parameters != null && parameters.Length > 0 ? string.Format(message, parameters) : message;
        }
    }
}
