using System;

namespace Alachisoft.NCache.Common.Configuration
{
    /// <summary>
    /// Binds a property to child elements of the given name: one element for a class-typed
    /// property, one element per item for an array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurationSectionAttribute : ConfigurationAttributeBase
    {
        public ConfigurationSectionAttribute(string sectionName) : base(false, false)
        {
            SectionName = sectionName;
        }

        public string SectionName { get; }
    }
}
