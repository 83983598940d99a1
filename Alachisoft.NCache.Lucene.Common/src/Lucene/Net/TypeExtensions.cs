/*
 * Extension GetTypeInfo returns the same Type it was called on.
 */
using System;
using System.Reflection;

namespace Lucene.Net
{
	public static class TypeExtensions
	{
		public static Type GetTypeInfo(this Type type)
		{
			return type;
		}
	}
}
