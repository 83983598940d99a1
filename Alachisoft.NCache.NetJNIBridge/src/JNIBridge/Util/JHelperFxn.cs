/*
 * Exposes the Java HelperFxn.getUTCTicks method to .NET. The static constructor resolves the
 * method once, and GetUTCTicks passes a Java Date wrapper to it and returns its long result.
 */
using System;
using Alachisoft.NCache.JNIBridge.JavaWrappers;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JHelperFxn : JObject
    {
        #region [ Metadata ]

        private static readonly JClass _jHelperFxn;
        private static readonly JMethod _getUTCTicks;

        static JHelperFxn()
        {
            _jHelperFxn = JClass.ForName("com/alachisoft/ncache/runtime/util/HelperFxn");

            _getUTCTicks = _jHelperFxn.GetStaticMethod("getUTCTicks",
                "(Ljava/util/Date;)J");
        }

        #endregion

        /// <summary>
        /// The descriptor's J return is a Java long, read here as Int64; the tick unit is whatever
        /// the Java method defines.
        /// </summary>
        public static Int64 GetUTCTicks(JDate date)
        {
            return _getUTCTicks.CallLong(null, date);
        }
    }
}
