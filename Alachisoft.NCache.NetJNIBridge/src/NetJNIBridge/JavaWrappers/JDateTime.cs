using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;
using System;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.JNIBridge.Util;



namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers
{
    /// <summary>
    /// Wraps the Java NCDateTime type, which stores time as .NET-style ticks.
    /// </summary>
    internal class JDateTime : JObject
	{
        static readonly JClass _dateTime = JClass.ForName("com/alachisoft/ncache/runtime/util/NCDateTime");
        static readonly JConstructor _ctrTicks = _dateTime.GetConstructor("(J)V");
        static readonly JConstructor _ctrDate = _dateTime.GetConstructor("(Ljava/util/Date;)V");
        static readonly JMethod _getTicks = _dateTime.GetMethod("getTicks", "()J");
        static readonly JMethod _getDate = _dateTime.GetMethod("getDate", "()Ljava/util/Date;");

		/// <summary>
		/// Constructor for JDateTime
		/// requires .net ticks
		/// </summary>
		/// <param name="ticks">Ticks for .Net</param>
		public JDateTime(long ticks): base(_ctrTicks, new Object[] {ticks})
		{
		}
		/// <summary>
		/// Get ticks value
		/// </summary>
		public long Ticks
		{
			get { return _getTicks.CallLong(this); }
		}

		/// <summary>
		/// Convert to .Net date time.
		/// </summary>
		/// <returns>.Net Date time</returns>
		public DateTime GetDate()
		{
			// Gives a DateTime of kind Unspecified, and ticks outside the DateTime range throw
			// ArgumentOutOfRangeException.
			return new DateTime(Ticks);
		}
        
        /// <summary>
		/// Create Java Date from a Jobject
		/// </summary>
		/// <param name="other">JObject</param>
		public JDateTime(JObject other) : base(other)
		{
		}
        /// <summary>
        /// Create from a Java date
        /// </summary>
        /// <param name="date"> Java date
        /// </param>
        public JDateTime(Alachisoft.NCache.JNIBridge.Net.JavaWrappers.JDate date) : base(_ctrDate, new JObject[] {date})
        {
        }

        /// <summary>
        /// Convert to java date
        /// </summary>
        /// <returns>java date wrapper</returns>
        public JDate GetJavaDate()
		{
            // Returns null when the Java object holds no Date.
            JObject obj = _getDate.CallObject(this);
            if (obj == null)
            {
                return null;
            }
			return new JDate(obj);
		}
	}
}
