using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Class to provide wrapper over java notify extensible depedncy
    /// </summary>
    public class JNotifyExtensibleDependency : JExtensibleDependency
	{
		private static readonly JClass _notifyExtensibleDependency;

		private static readonly JConstructor _ctr;

		private static readonly JMethod _getDependencyChangedListener;

		static JNotifyExtensibleDependency()
		{
			// Resolved once in the static constructor; a failed lookup leaves this type unusable
			// for the whole process.
			_notifyExtensibleDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/NotifyExtensibleDependency");
			_ctr = _notifyExtensibleDependency.GetConstructor();
			// The returned object is a Java DependencyChangedListener; callers receive it as a raw
			// JObject.
			_getDependencyChangedListener = _notifyExtensibleDependency.GetMethod("getDependencyChangedListener", "()Lcom/alachisoft/ncache/runtime/dependencies/DependencyChangedListener;");
		}

		/// <summary>
        /// Constructor
        /// </summary>
		public JNotifyExtensibleDependency() : base()
		{
		}
		
		/// <summary>
        /// Constructor
        /// </summary>
        /// <param name="other">Java instance of extensible depedncy</param>
		public JNotifyExtensibleDependency(JObject other) : base(other)
		{
		}

        /// <summary>
        /// To specify when notify dependency must be invoked
        /// </summary>
		public JObject NotifyExtensibleDependency()
		{
			// Despite its name, this method returns the Java listener rather than a dependency.
			return _getDependencyChangedListener.CallObject(this, new object[0]);
		}
	}
}
