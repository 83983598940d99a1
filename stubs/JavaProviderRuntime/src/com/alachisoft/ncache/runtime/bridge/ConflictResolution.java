// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a conflict resolver's answer.
package com.alachisoft.ncache.runtime.bridge;

public class ConflictResolution {
    private final ResolutionAction resolutionAction;

    public ConflictResolution(ResolutionAction resolutionAction) { this.resolutionAction = resolutionAction; }

    public ResolutionAction getResolutionAction() { return resolutionAction; }
}
