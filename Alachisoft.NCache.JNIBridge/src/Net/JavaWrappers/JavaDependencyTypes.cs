/*
 * Declares three dependency kinds as internal enum constants, valued 0, 1 and 2.
 */
namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    internal enum JavaDependencyTypes
    {
        ExtensibleDependency,
        BulkExtensibleDependency,
        NotifyExtensibleDependency
    }
}
