// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: expiration of an item.
package com.alachisoft.ncache.runtime.caching.expiration;

import com.alachisoft.ncache.runtime.util.TimeSpan;

public class Expiration {
    private ExpirationType expirationType = ExpirationType.None;
    private TimeSpan expireAfter = new TimeSpan();

    public Expiration() { }

    public Expiration(ExpirationType expirationType, TimeSpan expireAfter) {
        this.expirationType = expirationType;
        this.expireAfter = expireAfter;
    }

    public ExpirationType getExpirationType() { return expirationType; }

    public TimeSpan getExpireAfter() { return expireAfter; }
}
