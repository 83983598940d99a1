/*
 * Wraps java.util.TimeZone, resolved once in the static constructor. The parameterless constructor
 * and GetDefault both call the static getDefault, so each gives the JVM's default zone.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System;

namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
	public class TimeZone : JObject
	{
		private static readonly JClass _timeZone;
		private static readonly JConstructor _ctr;
		private static readonly JMethod _getDefault;
		private static readonly JMethod _getRawOffset;

		static TimeZone()
		{
			_timeZone = Alachisoft.NCache.JNIBridge.Net.JClass.ForName("java/util/TimeZone");
			_ctr = _timeZone.GetConstructor();
			_getDefault = _timeZone.GetStaticMethod("getDefault", "()Ljava/util/TimeZone;");
			_getRawOffset = _timeZone.GetMethod("getRawOffset", "()I");
		}

		public TimeZone() : base(_getDefault.CallObject(_timeZone))
		{ }

		public TimeZone(JObject other) : base(other)
		{ }

		public static TimeZone GetDefault()
		{
			return new TimeZone(_getDefault.CallObject(_timeZone));
		}


		/// <summary>
		/// Java's raw offset from UTC in milliseconds, not adjusted for daylight saving.
		/// </summary>
		public int GetRawOffSet()
		{
			return _getRawOffset.CallInt(this);
		}
	}
}
