/*
 * Wraps the Java LoaderState class, resolved once per process; the parameterless constructor
 * creates a new Java instance, the other wraps an existing reference.
 */
using Alachisoft.NCache.JNIBridge.Net;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
	public class JLoaderState : JObject
	{

		private static readonly JClass _indexedObject;
		private static readonly JConstructor _ctr;
		static JLoaderState()
		{
			_indexedObject = JClass.ForName("com/alachisoft/ncache/runtime/cacheloader/LoaderState");
			_ctr = _indexedObject.GetConstructor();
		}
		public JLoaderState() : base(_ctr)
		{ }

		public JLoaderState(JObject other) : base(other)
		{ }

	}
}
