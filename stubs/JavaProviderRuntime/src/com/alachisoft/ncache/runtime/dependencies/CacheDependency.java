// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: base of item dependencies; an aggregate lists its parts.
package com.alachisoft.ncache.runtime.dependencies;

import java.util.ArrayList;
import java.util.List;

public class CacheDependency {
    private final List<CacheDependency> dependencies = new ArrayList<>();

    public List<CacheDependency> getDependencies() { return dependencies.isEmpty() ? null : dependencies; }

    protected void add(List<CacheDependency> list) { dependencies.addAll(list); }
}
