using System;

namespace Alachisoft.NCache.Common.Configuration
{
    /// <summary>
    /// A section whose object type is not the property's own but the one registered for the
    /// section's name (<see cref="ConfigurationBuilder.RegisterDynamicSection"/>), so each user of
    /// a configuration can put its own settings there.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DynamicConfigurationSectionAttribute : ConfigurationSectionAttribute
    {
        public DynamicConfigurationSectionAttribute(string sectionName) : base(sectionName)
        {
        }
    }
}
