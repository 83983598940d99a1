// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a tag of an item.
package com.alachisoft.ncache.runtime.caching;

public class Tag {
    private String tagName;

    public Tag(String tagName) { this.tagName = tagName; }

    public String getTagName() { return tagName; }

    public void setTagName(String tagName) { this.tagName = tagName; }

    public String ToString() { return tagName; }

    @Override
    public String toString() { return tagName; }
}
