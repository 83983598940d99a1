namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// A dependency written by a serializer of its own rather than by its fields.
    /// </summary>
    public interface ISerializableExtensibleDependency
    {
        ExtensibleDependencySerializer Serializer { get; }
    }
}
