using System;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// A Java exception raised in .NET. The message is the Java throwable's toString(), that is
    /// its class name and message.
    /// </summary>
    public class JThrowable : Exception
    {
        public JThrowable(JObject throwable)
            : base(JUTFString.toString(throwable.toString()))
        {
            Throwable = throwable;
        }

        /// <summary>
        /// The Java throwable itself.
        /// </summary>
        public JObject Throwable { get; }

        /// <summary>
        /// Throws the exception pending on this thread, if any, after clearing it in the VM.
        /// </summary>
        public static void CheckAndThrow()
        {
            if (!JNINative.ExceptionCheck())
                return;
            IntPtr local = JNINative.ExceptionOccurred();
            JNINative.ExceptionClear();
            throw new JThrowable(JObject.FromLocal(local));
        }
    }
}
