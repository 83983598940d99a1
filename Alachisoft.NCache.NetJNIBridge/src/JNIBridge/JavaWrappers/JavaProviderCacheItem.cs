/*
 * A ProviderCacheItem that also carries a Java object reference and a name string, both plain
 * get/set properties with no logic around them.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
    public class JavaProviderCacheItem : ProviderCacheItem
	{
		private JObject _javaObject;
		private string _objectFullName;

		public JavaProviderCacheItem(object value) : base(value)
		{ }

		public JObject JavaObject
		{
			get
			{
				return _javaObject;
			}
			set { _javaObject = value; }
		}

		public string ObjectFullName
		{
			get
			{
				return _objectFullName;
			}
			set
			{
				_objectFullName = value;
			}
		}
	}
}
