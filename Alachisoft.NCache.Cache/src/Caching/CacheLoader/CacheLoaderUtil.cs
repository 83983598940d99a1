using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>
    /// Named tags of a provider's item as two tables: name to value, and name to the
    /// <see cref="JavaTypes"/> name its value is read back as.
    /// </summary>
    public static class CacheLoaderUtil
    {
        /// <param name="cacheContext">Kept for the callers' signature; the tables don't depend on it.</param>
        public static IDictionary<string, object> GetNamedTagsList(string cacheContext, NamedTagsDictionary namedTags)
        {
            Dictionary<string, object> list = new Dictionary<string, object>();
            foreach (DictionaryEntry tag in namedTags)
                list[(string)tag.Key] = tag.Value;
            return list;
        }

        public static IDictionary<string, object> GetNamedTagsInformation(string cacheContext, NamedTagsDictionary namedTags)
        {
            Dictionary<string, object> information = new Dictionary<string, object>();
            foreach (DictionaryEntry tag in namedTags)
                information[(string)tag.Key] = TypeOf(tag.Value).ToString();
            return information;
        }

        private static JavaTypes TypeOf(object value)
        {
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Int32: return JavaTypes.INTEGER;
                case TypeCode.Int64: return JavaTypes.LONG;
                case TypeCode.Single: return JavaTypes.FLOAT;
                case TypeCode.Double: return JavaTypes.DOUBLE;
                case TypeCode.Char: return JavaTypes.CHAR;
                case TypeCode.Boolean: return JavaTypes.BOOLEAN;
                case TypeCode.DateTime: return JavaTypes.DATE_TIME;
                case TypeCode.Decimal: return JavaTypes.DECIMAL;
                default: return JavaTypes.STRING;
            }
        }
    }
}
