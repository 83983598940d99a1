/*
 * Describes a configuration step: text, script directory and whether the step is required.
 */
namespace Alachisoft.NCache.Playground.API.Models.Samples
{
    public class ConfigurationData
    {
        public ConfigurationData()
        {
            
        }
        public string Description { get; set; }
        public string ScriptDirectory { get; set; }
        public bool IsRequired { get; set; }
    }
}
