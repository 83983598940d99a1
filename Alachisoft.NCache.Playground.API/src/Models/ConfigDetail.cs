/*
 * Plain settings holder of directory, file, region and repository strings. It has a public
 * parameterless constructor and setters, so it can be filled by binding or deserialization.
 */
using Newtonsoft.Json;

namespace Alachisoft.NCache.Playground.API.Models
{
    public class ConfigDetail
    {
        public ConfigDetail()
        {
            
        }

        public string RootDirectory { get; set; }
        public string JsonFile { get; set; }
        public string RegionToDisplay { get; set; }
        public string CodeDirectory { get; set; }
        public string SampleGitUrl { get; set; }
        public string GitBranch { get; set; }
        public string RefFile { get; set; }
        public string OptionsFile { get; set; }

    }
}
