/*
 * Serializable settings for a module: name, title, description, version, assemblies path and
 * free-form string parameters.
 */
using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Extensibility.Module
{
    [Serializable]
    public class ModuleConfig
    {
        public string ModuleName { get; set; }
        public string ModuleTitle { get; set; }
        public string ModuleDescripion { get; set; }
        public string ModuleVersion { get; set; }
        public string ModuleAssembliesPath { get; set; }
        public Dictionary<string,string> Parameters { get; set; }
    }
}
