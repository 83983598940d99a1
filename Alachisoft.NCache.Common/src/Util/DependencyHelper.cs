using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Common.Util
{
    public static class DependencyHelper
    {
        /// <summary>The dependency as the client protocol carries it: the keys of a key dependency; null for any other kind.</summary>
        public static Protobuf.Dependency GetProtoBufDependency(CacheDependency dependency)
        {
            KeyDependency keyDependency = dependency as KeyDependency;
            if (keyDependency == null) return null;
            Protobuf.Dependency protobuf = new Protobuf.Dependency();
            protobuf.keys.AddRange(keyDependency.CacheKeys);
            return protobuf;
        }
    }
}
