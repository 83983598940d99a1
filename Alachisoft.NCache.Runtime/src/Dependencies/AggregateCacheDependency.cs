namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Several dependencies that act as one: the item goes when any of them fires. It is written
    /// as the base composite layout under its own type byte.
    /// </summary>
    public class AggregateCacheDependency : CacheDependency
    {
        public override DependencyType DependencyType => DependencyType.AggregateDependency;

        public void Add(params CacheDependency[] dependencies)
        {
            Dependencies.AddRange(dependencies);
        }
    }
}
