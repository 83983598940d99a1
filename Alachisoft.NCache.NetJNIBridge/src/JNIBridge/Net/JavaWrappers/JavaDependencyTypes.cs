using System;

namespace Alachisoft.NCache.JNIBridge.Net.JavaWrappers
{
    /// <summary>
    /// Type of dependency created in java end.
    /// </summary>
    enum JavaDependencyTypes
    {
        /// <summary>
        /// Uses Illustrates ExtensibleDependency on Java end.
        /// </summary>
        ExtensibleDependency = 0,
        /// <summary>
        /// Uses Illustrates BulkExtensibleDependency on Java end.
        /// </summary>
        BulkExtensibleDependency,
        /// <summary>
        /// Uses Illustrates NotifyExtensibleDependency on Java end.
        /// </summary>
        NotifyExtensibleDependency
    }
}
