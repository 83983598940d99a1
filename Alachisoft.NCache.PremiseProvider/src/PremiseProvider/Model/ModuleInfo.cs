using System;
using System.Collections.Generic;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.PremiseProvider.Model
{
    /// <summary>A caching module of a cache as the settings pages show it: the form field of its
    /// enable checkbox and its parameters by the form field each is posted under.</summary>
    [Serializable]
    public class ModuleInfo
    {
        public string CheckboxId { get; set; }

        public Dictionary<string, Parameter> Parameters { get; set; } = new Dictionary<string, Parameter>();
    }
}
