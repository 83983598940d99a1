using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Class to provide wrapper over java notify extensible depedncy
    /// </summary>
    public class JNotifyExtensibleDependencyWrapper : NotifyExtensibleDependency
	{
		/// <summary>
		/// Only Initialize is forwarded to this Java object; nothing else reaches it.
		/// </summary>
		private JExtensibleDependency _jNotifyExtensibleDependency;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jNotifyExtensibleDependency">Java instance of notify extensible depedncy</param>
		public JNotifyExtensibleDependencyWrapper(JExtensibleDependency jNotifyExtensibleDependency)
		{
			// The instance passed in is stored as is, without a copy, so the wrapper shares it
			// with the caller.
			_jNotifyExtensibleDependency = jNotifyExtensibleDependency;
		}

        /// <summary>
        /// Checks whether the notify dependency for item has been initilized or not
        /// </summary>
        /// <returns>true if notify dependency has been initilized; otherwise, false.</returns>
		public override bool Initialize()
		{
			// The Java result decides whether the cache keeps the dependency.
			return _jNotifyExtensibleDependency.Initialize();
		}
	}
}
