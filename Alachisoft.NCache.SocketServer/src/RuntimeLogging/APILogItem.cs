/*
 * Holds one logged client API call: its method, when it ran, how long it took, who called it, any
 * exception text, and its named arguments.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.RuntimeLogging
{
    /// <summary>One call of the client API as the service logs it.</summary>
    public class APILogItem
    {
        public string MethodName { get; set; }

        public DateTime LoggingTime { get; set; }

        public TimeSpan ExecutionTime { get; set; }

        public string ClientID { get; set; }

        public string ClientIP { get; set; }

        public string ExceptionMessage { get; set; }

        /// <summary>
        /// This is get-only and starts empty, so callers add to this dictionary instead of
        /// replacing it.
        /// </summary>
        public Dictionary<string, object> Arguments { get; } = new Dictionary<string, object>();
    }
}
