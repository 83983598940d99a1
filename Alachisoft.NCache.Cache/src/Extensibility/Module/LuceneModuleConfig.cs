/*
 * Module configuration that adds a directory path for an index.
 */
using System;

namespace Alachisoft.NCache.Extensibility.Module
{
    [Serializable]
    public class LuceneModuleConfig: ModuleConfig   
    {
        public string IndexPath { get; set; }     
    }
}
