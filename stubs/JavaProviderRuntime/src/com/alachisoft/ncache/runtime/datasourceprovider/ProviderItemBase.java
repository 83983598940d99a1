// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: what an item carries besides its value.
package com.alachisoft.ncache.runtime.datasourceprovider;

import java.util.List;
import com.alachisoft.ncache.runtime.CacheItemPriority;
import com.alachisoft.ncache.runtime.caching.NamedTagsDictionary;
import com.alachisoft.ncache.runtime.caching.ResyncOptions;
import com.alachisoft.ncache.runtime.caching.Tag;
import com.alachisoft.ncache.runtime.caching.expiration.Expiration;
import com.alachisoft.ncache.runtime.dependencies.CacheDependency;

public abstract class ProviderItemBase {
    private String group;
    private CacheItemPriority itemPriority = CacheItemPriority.Default;
    private ResyncOptions resyncOptions;
    private List<Tag> tags;
    private Expiration expiration;
    private CacheDependency dependency;
    private NamedTagsDictionary namedTags;

    public String getGroup() { return group; }
    public void setGroup(String group) { this.group = group; }
    public CacheItemPriority getItemPriority() { return itemPriority; }
    public void setItemPriority(CacheItemPriority itemPriority) { this.itemPriority = itemPriority; }
    public ResyncOptions getResyncOptions() { return resyncOptions; }
    public void setResyncOptions(ResyncOptions resyncOptions) { this.resyncOptions = resyncOptions; }
    public List<Tag> getTags() { return tags; }
    public void setTags(List<Tag> tags) { this.tags = tags; }
    public Expiration getExpiration() { return expiration; }
    public void setExpiration(Expiration expiration) { this.expiration = expiration; }
    public CacheDependency getDependency() { return dependency; }
    public void setDependency(CacheDependency dependency) { this.dependency = dependency; }
    public NamedTagsDictionary getNamedTags() { return namedTags; }
    public void setNamedTags(NamedTagsDictionary namedTags) { this.namedTags = namedTags; }
}
