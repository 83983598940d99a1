using System;

namespace Alachisoft.NCache.Common.Configuration
{
    /// <summary>Marks a class as the root element of a configuration file.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationRootAttribute : Attribute
    {
        public ConfigurationRootAttribute(string rootSectionName)
        {
            RootSectionName = rootSectionName;
        }

        public string RootSectionName { get; }
    }
}
