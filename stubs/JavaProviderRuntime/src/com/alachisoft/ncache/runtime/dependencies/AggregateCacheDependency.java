// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: several dependencies as one.
package com.alachisoft.ncache.runtime.dependencies;

import java.util.List;

public class AggregateCacheDependency extends CacheDependency {
    public void addDependencies(List<CacheDependency> dependencies) { add(dependencies); }
}
