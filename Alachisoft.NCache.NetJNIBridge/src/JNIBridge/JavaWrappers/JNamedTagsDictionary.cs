/*
 * Builds and reads a Java NamedTagsDictionary from .NET through JNI. The static constructor
 * resolves the Java class once, along with its constructor, getValue, getKeysIterator and one add
 * method per JNI signature, and all instances share these handles. Each Add method wraps the key
 * in a JUTFString and calls the overload whose signature matches the .NET type, skipping the call
 * when the key is null. Decimal and DateTime values are first turned into Java BigDecimal and Date
 * objects.
 */
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using System;

namespace Alachisoft.NCache.JNIBridge.JavaWrappers
{
	/// <summary>
	/// Wraps the Java NamedTagsDictionary, with one JNI add overload per primitive or supported
	/// type.
	/// </summary>
	public class JNamedTagsDictionary : JObject
	{

		private static readonly JClass _jNamedTagDictionary;
		private static readonly JConstructor _ctr;
		private static readonly JMethod _getValue;
		private static readonly JMethod _getKeysIterator;
		private static readonly JMethod _addInteger;
		private static readonly JMethod _addLong;
		private static readonly JMethod _addFloat;
		private static readonly JMethod _addDouble;
		private static readonly JMethod _addString;
		private static readonly JMethod _addChar;
		private static readonly JMethod _addBoolean;
		private static readonly JMethod _addDecimal;
		private static readonly JMethod _addDate;


		static JNamedTagsDictionary()
		{
			// JNI class lookup takes slash-separated names rather than dotted ones.
			_jNamedTagDictionary = Alachisoft.NCache.JNIBridge.Net.JClass.ForName("com/alachisoft/ncache/runtime/caching/NamedTagsDictionary");
			_ctr = _jNamedTagDictionary.GetConstructor();
			_getKeysIterator = _jNamedTagDictionary.GetMethod("getKeysIterator", "()Ljava/util/Iterator;");
			_getValue = _jNamedTagDictionary.GetMethod("getValue", "(Ljava/lang/String;)Ljava/lang/Object;");

			// Java overloads add, so each overload is resolved by its own descriptor; the code
			// after the String parameter (I, J, F, D, C, Z) selects int, long, float, double, char
			// or boolean.
			_addInteger = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;I)V");
			_addLong = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;J)V");
			_addFloat = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;F)V");
			_addDouble = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;D)V");
			_addString = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;Ljava/lang/String;)V");
			_addChar = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;C)V");
			_addBoolean = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;Z)V");
			_addDecimal = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;Ljava/math/BigDecimal;)V");
			_addDate = _jNamedTagDictionary.GetMethod("add", "(Ljava/lang/String;Ljava/util/Date;)V");
		}

		/// <summary>
		/// Creates a new Java instance through the no-argument constructor.
		/// </summary>
		public JNamedTagsDictionary() : base(_ctr)
		{ }

		/// <summary>
		/// Wraps an existing Java object, such as one returned from a Java call, without
		/// constructing another.
		/// </summary>
		public JNamedTagsDictionary(JObject other) : base(other)
		{ }

		public JObject GetValue(string key)
		{
			// getValue is declared to return java.lang.Object, so the caller must interpret the
			// JObject by its actual Java type.
			return _getValue.CallObject(this, new JUTFString(key));
		}

		public JObject GetKeysIterator()
		{
			// The java.util.Iterator comes back as a plain JObject.
			return _getKeysIterator.CallObject(this);
		}

		public void AddInteger(string key, int value)
		{
			// A null key is silently ignored instead of being sent to Java.
			if (key != null)
				_addInteger.CallVoid(this, new JUTFString(key), value);
		}

		public void AddLong(string key, long value)
		{
			if (key != null)
				_addLong.CallVoid(this, new JUTFString(key), value);
		}

		public void AddFloat(string key, float value)
		{
			if (key != null)
				_addFloat.CallVoid(this, new JUTFString(key), value);
		}

		public void AddDouble(string key, double value)
		{
			if (key != null)
				_addDouble.CallVoid(this, new JUTFString(key), value);
		}

		public void AddString(string key, string value)
		{
			// A null string value is dropped as well, because the Java overload takes an object.
			if (key != null && value != null)
				_addString.CallVoid(this, new JUTFString(key), new JUTFString(value));
		}


		/// <summary>
		/// A .NET char and a Java char are both 16-bit UTF-16 units, so the value passes across
		/// unchanged.
		/// </summary>
		public void AddChar(string key, char value)
		{
			if (key != null)
				_addChar.CallVoid(this, new JUTFString(key), value);
		}

		public void AddBoolean(string key, bool value)
		{
			if (key != null)
				_addBoolean.CallVoid(this, new JUTFString(key), value);
		}

		public void AddDecimal(string key, decimal value)
		{
			// Formatting with InvariantCulture keeps the decimal point as '.', so 1.5 yields "1.5"
			// rather than "1,5" under a comma culture, before JDataTypeUtil.GetDecimal builds the
			// Java value.
			if (key != null)
				_addDecimal.CallVoid(this, new JUTFString(key), JDataTypeUtil.GetDecimal(value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		public void AddDate(string key, DateTime value)
		{
			if (key != null)
			{
				// The conversion uses .NET ticks, and DateTime.Kind is not passed along.
				JDateTime jdateTime = new JDateTime(value.Ticks);
				_addDate.CallVoid(this, new JUTFString(key), jdateTime.GetJavaDate());
			}
		}

	}
}
