/*
 * Wraps the Java TimeSpan class, resolving its class, both constructors and two getters once per
 * process. Instances are built empty, from a tick count, or from an existing reference.
 * Milliseconds and ticks are read back as Java longs.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System;

namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
	public class JTimeSpan : JObject
	{

		private static readonly JClass _timeSpan;
		private static readonly JConstructor _ctr;
        private static readonly JConstructor _ctrTicks;
        private static readonly JMethod _getTotalMiliSeconds;
        private static readonly JMethod _getTotalTicks;

        static JTimeSpan()
		{
			_timeSpan = Alachisoft.NCache.JNIBridge.Net.JClass.ForName("com/alachisoft/ncache/runtime/util/TimeSpan");
			_ctr = _timeSpan.GetConstructor();
			_getTotalMiliSeconds = _timeSpan.GetMethod("getTotalMiliSeconds", "()J");
            _getTotalTicks = _timeSpan.GetMethod("getTotalTicks", "()J");
            // The (J)V signature is a constructor taking one Java long, used by the tick-count
            // constructor.
            _ctrTicks = _timeSpan.GetConstructor("(J)V");
        }

		public JTimeSpan() : base (_ctr)
		{ }

		public JTimeSpan(JObject other) : base(other)
		{ }

		public long GetTotalMiliSeconds()
		{
			return _getTotalMiliSeconds.CallLong(this);
		}

        public long GetTotalTicks()
        {
            return _getTotalTicks.CallLong(this);
        }

        public JTimeSpan(long ticks) : base(_ctrTicks, ticks)
        { }
    }
}
