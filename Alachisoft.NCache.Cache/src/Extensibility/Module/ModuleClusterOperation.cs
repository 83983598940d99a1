/*
 * Serializable message carrying a module's name, version and payload bytes. Only the constructor
 * sets its properties.
 */
using System;

namespace Alachisoft.NCache.Extensibility.Module
{
    [Serializable]
    public class ModuleClusterOperation
    {
        public string ModuleName { get; private set; }
        public string ModuleVersion { get; private set; }
        public byte[] PayLoad { get; private set; }

        public ModuleClusterOperation(string moduleName, string moduleVersion, byte[] payload)
        {
            ModuleName = moduleName;
            ModuleVersion = moduleVersion;
            PayLoad = payload;
        }
    }
}
