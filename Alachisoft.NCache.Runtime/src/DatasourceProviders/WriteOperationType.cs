/*
 * The kinds of item write a write-through provider is handed.
 */
namespace Alachisoft.NCache.Runtime.DatasourceProviders
{
    public enum WriteOperationType
    {
        Add,
        Update,
        Delete
    }
}
