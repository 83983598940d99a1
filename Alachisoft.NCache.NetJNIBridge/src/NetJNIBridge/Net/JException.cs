/*
 * Wraps a new java.lang.Exception built around a Java throwable and reads its message back as a
 * .NET string.
 */
using Alachisoft.NCache.Common.DataStructures;

using Alachisoft.NCache.JNIBridge.Net;



using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using System;


namespace Alachisoft.NCache.NetJNIBridge.Net
{
    internal class JException : JObject
    {
        static readonly JClass _exception = JClass.ForName("java/lang/Exception");
        static readonly JConstructor _ctr = _exception.GetConstructor("(Ljava/lang/Throwable;)V");
        private static readonly JMethod _getMessage = _exception.GetMethod("getMessage", "()Ljava/lang/String;");

        /// <summary>
        /// Uses the Exception(Throwable) constructor, so Java sets the cause to throwable and, when
        /// throwable is not null, sets the message to throwable.toString().
        /// </summary>
        public JException(JObject throwable)
            : base(_ctr, new Object[] { throwable })
        {

        }

        /// <summary>
        /// Returns null when Java reports no message; otherwise converts the Java string through
        /// JUTFString.
        /// </summary>
        public string GetMessage()
        {
            var obj = _getMessage.CallObject(this);
            if (obj == null)
            {
                return null;
            }
            return JUTFString.toString(obj);
        }
    }
}
