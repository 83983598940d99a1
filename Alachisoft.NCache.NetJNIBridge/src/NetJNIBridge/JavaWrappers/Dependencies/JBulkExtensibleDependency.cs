using Alachisoft.NCache.NetJNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Net.JavaWrappers;

namespace Alachisoft.NCache.NetJNIBridge.JavaWrappers.Dependencies
{
    /// <summary>
    /// Bulk extensible depedncy wrapper
    /// </summary>
    public class JBulkExtensibleDependency : JExtensibleDependency
	{
		private static readonly JClass _bulkExtensibleDependency;

		private static readonly JConstructor _ctr;

		private static readonly JMethod _evaluateBulk;

		private static readonly JMethod _expire;

		static JBulkExtensibleDependency()
		{
			// The class lookup and method IDs are resolved once per type, so a missing Java class
			// or signature surfaces as a type initializer failure on first use.
			_bulkExtensibleDependency = JClass.ForName("com/alachisoft/ncache/runtime/dependencies/BulkExtensibleDependency");
			_ctr = _bulkExtensibleDependency.GetConstructor();
			// The signature takes a java.lang.Iterable, so any JArrayList passed in satisfies it.
			_evaluateBulk = _bulkExtensibleDependency.GetMethod("evaluateBulk", "(Ljava/lang/Iterable;)V");
			_expire = _bulkExtensibleDependency.GetMethod("expire", "()V");
		}

		/// <summary>
        /// Constructor
        /// </summary>
		public JBulkExtensibleDependency() : base()
		{
		}

		/// <summary>
        /// Constructor
        /// </summary>
        /// <param name="other">Java instance of extensible depedncy</param>
		public JBulkExtensibleDependency(JObject other) : base(other)
		{
		}

		/// <summary>
        /// Checks whether the cacheitem has expired or not
        /// </summary>
        /// <param name="dependencies">array list holding dependencies for bulk evaluation</param>
		public void EvaluateBulk(JArrayList dependencies)
		{
			// The Java evaluateBulk returns void and reports changes through the dependencies in
			// the list.
			_evaluateBulk.CallVoid(this, new object[]
			{
				dependencies
			});
		}

		/// <summary>
        /// Method to be called when cacheItem expired
        /// </summary>
		public void Expired()
		{
			// The bound Java method has signature "()V", yet it is invoked through CallBoolean and
			// the result is discarded.
			_expire.CallBoolean(this, new object[0]);
		}
	}
}
