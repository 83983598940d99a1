// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: settings of a cache loader.
package Alachisoft.NCache.Common.CacheLoader;

import java.util.Map;

public class LoaderConfig {
    private int retries;
    private int retryInterval;
    private int refreshInterval;
    private boolean refreshOnEvent;
    private boolean enabled;
    private String assembly;
    private String className;
    private String fullName;
    private Map<String, Object> tagsList;
    private String tag;
    private boolean enableTags;
    private boolean toLoad;
    private Map<String, String> startupParams;
    private String userName;
    private String password;
    private Object userContext;

    public int getRetries() { return retries; }
    public void setRetries(int value) { retries = value; }
    public int getRetryInterval() { return retryInterval; }
    public void setRetryInterval(int value) { retryInterval = value; }
    public int getRefreshInterval() { return refreshInterval; }
    public void setRefreshInterval(int value) { refreshInterval = value; }
    public boolean getRefreshOnEvent() { return refreshOnEvent; }
    public void setRefreshOnEvent(boolean value) { refreshOnEvent = value; }
    public boolean getEnabled() { return enabled; }
    public void setEnabled(boolean value) { enabled = value; }
    public String getAssembly() { return assembly; }
    public void setAssembly(String value) { assembly = value; }
    public String getClassName() { return className; }
    public void setClassName(String value) { className = value; }
    public String getFullName() { return fullName; }
    public void setFullName(String value) { fullName = value; }
    public Map<String, Object> getTagsList() { return tagsList; }
    public void setTagsList(Map<String, Object> value) { tagsList = value; }
    public String getTag() { return tag; }
    public void setTag(String value) { tag = value; }
    public boolean getEnableTags() { return enableTags; }
    public void setEnableTags(boolean value) { enableTags = value; }
    public boolean getToLoad() { return toLoad; }
    public void setToLoad(boolean value) { toLoad = value; }
    public Map<String, String> getStartupParams() { return startupParams; }
    public void setStartupParams(Map<String, String> value) { startupParams = value; }
    public String getUserName() { return userName; }
    public void setUserName(String value) { userName = value; }
    public String getPassword() { return password; }
    public void setPassword(String value) { password = value; }
    public Object getUserContext() { return userContext; }
    public void setUserContext(Object value) { userContext = value; }
}
