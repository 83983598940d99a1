namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// A dependency whose logic the user writes: the server calls Initialize once and then polls
    /// HasChanged. It is written through its ExtensibleDependencySerializer, which records the
    /// concrete type.
    /// </summary>
    public abstract class ExtensibleDependency : CacheDependency, ISerializableExtensibleDependency
    {
        private ExtensibleDependencySerializer _serializer;

        public override DependencyType DependencyType => DependencyType.ExtensibleDependency;

        public abstract bool HasChanged { get; }

        public abstract bool Initialize();

        public ExtensibleDependencySerializer Serializer => _serializer ??= new ExtensibleDependencySerializer(this);
    }
}
