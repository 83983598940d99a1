// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: loader enums by number.
package Alachisoft.NCache.Common.CacheLoader;

import Alachisoft.NCache.Common.Enum.LoaderStatus;
import Alachisoft.NCache.Common.Logger.LoggerNames;
import com.alachisoft.ncache.runtime.cacheloader.RefreshPreference;

public class CacheLoaderUtil {
    public static LoaderStatus getLoaderStatus(int i) { return LoaderStatus.values()[i]; }
    public static int getLoaderStatusValue(LoaderStatus e) { return e.ordinal(); }
    public static LoggerNames getLoggerName(int i) { return LoggerNames.values()[i]; }
    public static int getLoggerNamesValue(LoggerNames e) { return e.ordinal(); }
    public static int getRefreshPreferenceValue(RefreshPreference e) { return e.ordinal(); }
}
