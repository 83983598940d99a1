/*
 * Wraps the Java Tag class, whose class and methods are resolved once in the static constructor. A
 * tag is created from a string or wraps an existing reference. Its name and string form are read
 * back through Java calls.
 */
using Alachisoft.NCache.JNIBridge.Net;
using System;

namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
	public class JTag : JObject
	{

		private static readonly JClass _tagClass;
		private static readonly JConstructor _ctr;
		private static readonly JMethod _getTagName;
		private static readonly JMethod _setTagName;
		private static readonly JMethod _toString;

		static JTag()
		{
			_tagClass = JClass.ForName("com/alachisoft/ncache/runtime/caching/Tag");
			_ctr = _tagClass.GetConstructor("(Ljava/lang/String;)V");
			_getTagName = _tagClass.GetMethod("getTagName", "()Ljava/lang/String;");
			_setTagName = _tagClass.GetMethod("setTagName", "(Ljava/lang/String;)V");
			_toString = _tagClass.GetMethod("ToString", "()Ljava/lang/String;");
		}

		public JTag(string tag) : base(_ctr, new JUTFString(tag))
		{ }

		public JTag(JObject other) : base(other)
		{ }
		

		public string GetTagName()
		{
			// A null Java string is returned as null instead of being converted.
			JObject tagName = _getTagName.CallObject(this);
			if (tagName == null)
				return null;
			return JUTFString.toString(tagName);
		}

		public string ToString()
		{
			// Calls the Java method bound in the static constructor and converts its Java string
			// result to .NET.
			return JUTFString.toString(_toString.CallObject(this));
		}


		/// <summary>
		/// Exposes the Java class resolved once for Tag.
		/// </summary>
		public static JClass JClass
		{
			get
			{
				return _tagClass;
			}
		}
	}

}
