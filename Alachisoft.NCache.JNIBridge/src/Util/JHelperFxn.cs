/*
 * Converts a Java Date into a tick count by calling a static Java helper through a method handle
 * resolved once in the static constructor.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.JNIBridge.Util
{
    public class JHelperFxn : JObject
    {
        static readonly JClass _jHelperFxn;
        private static readonly JMethod _getUTCTicks;

        static JHelperFxn()
        {
            _jHelperFxn = JClass.ForName("com/alachisoft/ncache/runtime/util/HelperFxn");
            _getUTCTicks = _jHelperFxn.GetStaticMethod("getUTCTicks", "(Ljava/util/Date;)J");
        }

        /// <summary>
        /// Returns UTC Ticks
        /// </summary>
        /// <param name="date">Generic Date</param>
        /// <returns>UTC Ticks</returns>
        public static long GetUTCTicks(JDate date)
        {
            // The J in the descriptor marks a Java long return, which is read with CallLong.
            return _getUTCTicks.CallLong(null, date);
        }
    }
}
