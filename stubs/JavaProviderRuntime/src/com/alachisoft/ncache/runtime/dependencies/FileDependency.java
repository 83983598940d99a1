// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: dependency on files.
package com.alachisoft.ncache.runtime.dependencies;

import java.util.Collection;

public class FileDependency extends CacheDependency {
    private Collection<String> fileNames;
    private long startAfterTicks;

    public Collection<String> getFileNames() { return fileNames; }
    public void setFileNames(Collection<String> fileNames) { this.fileNames = fileNames; }
    public long getStartAfterTicks() { return startAfterTicks; }
    public void setStartAfterTicks(long startAfterTicks) { this.startAfterTicks = startAfterTicks; }
}
