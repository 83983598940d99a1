/*
 * Converts .NET loader-status and logger-name enums to and from their Java counterparts by calling
 * static methods of a Java CacheLoaderUtil class, and reads the integer value of a Java
 * RefreshPreference. Enums go to Java as their int value and come back as Java enum objects. Java
 * enum objects go the other way and come back as ints. The class and method handles are resolved
 * once in static fields and reused by every call.
 */
using System;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;

using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;

namespace Alachisoft.NCache.NetJNIBridge.Util
{
    public class JCacheLoaderUtil : JObject
    {
        static readonly JClass _jCacheLoaderUtil = JClass.ForName("Alachisoft/NCache/Common/CacheLoader/CacheLoaderUtil");

        private static readonly JMethod _getLoaderStatus = _jCacheLoaderUtil.GetStaticMethod("getLoaderStatus", "(I)LAlachisoft/NCache/Common/Enum/LoaderStatus;");

        private static readonly JMethod _getLoaderStatusValue = _jCacheLoaderUtil.GetStaticMethod("getLoaderStatusValue", "(LAlachisoft/NCache/Common/Enum/LoaderStatus;)I");

        private static readonly JMethod _getLoggerName = _jCacheLoaderUtil.GetStaticMethod("getLoggerName", "(I)LAlachisoft/NCache/Common/Logger/LoggerNames;");

        private static readonly JMethod _getLoggerNamesValue = _jCacheLoaderUtil.GetStaticMethod("getLoggerNamesValue", "(LAlachisoft/NCache/Common/Logger/LoggerNames;)I");

        private static readonly JMethod _getRefreshPreferenceValue = _jCacheLoaderUtil.GetStaticMethod("getRefreshPreferenceValue", "(Lcom/alachisoft/ncache/runtime/cacheloader/RefreshPreference;)I");


       /// <summary>
       /// Casts status to its underlying int, so a member with value 2 is sent as 2; the Java side
       /// must number its enum the same way.
       /// </summary>
       public static JObject GetLoaderStatus(LoaderStatus status)
        {
            var obj = _getLoaderStatus.CallObject(null, ((int)status));
            // Returns null when the Java side has no enum for the value.
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Passes null as the call target because the Java method is static.
        /// </summary>
        public static int GetLoaderStatusValue(JObject type)
        {
            return _getLoaderStatusValue.CallInt(null, type);
        }

        /// <summary>
        /// Same int-to-Java pattern as GetLoaderStatus, applied to LoggerNames.
        /// </summary>
        public static JObject GetLoggerName(LoggerNames names)
        {
            var obj = _getLoggerName.CallObject(null, ((int)names));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        public static int GetLoggerNameValue(JObject type)
        {
            return _getLoggerNamesValue.CallInt(null, type);
        }

        /// <summary>
        /// RefreshPreference has only this direction here: a Java enum object goes in and its int
        /// comes out.
        /// </summary>
        public static int GetRefreshPreferenceValue(JObject type)
        {
            return _getRefreshPreferenceValue.CallInt(null, type);
        }
    }
}
