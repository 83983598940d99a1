/*
 * Wraps the Java TypeInfoMap class, resolved once with its String constructor; a new instance is
 * built from the given protocol string passed as a Java string, or an existing reference is
 * wrapped.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
    class JTypeInfoMap : Alachisoft.NCache.JNIBridge.Net.JObject
    {

		private static readonly JClass _typeInfoMap;
		private static readonly JConstructor _ctr;

		static JTypeInfoMap()
		{
			_typeInfoMap = Alachisoft.NCache.JNIBridge.Net.JClass.ForName("com/alachisoft/ncache/serialization/util/TypeInfoMap");
			_ctr = _typeInfoMap.GetConstructor("(Ljava/lang/String;)V");
		}

		public JTypeInfoMap(string protocolString) : base(_ctr, new JUTFString(protocolString))
		{ }

		public JTypeInfoMap(JObject other) : base(other) { }
	}
}
