/*
 * Flag set of display and editing options; every flag starts false until it is set.
 */
namespace Alachisoft.NCache.Playground.API.Models
{
    public class LevelOption
    {
        public LevelOption()
        {
            
        }
        public bool ShowSamplePath { get; set; }
        public bool ShowFilePath { get; set; }
        public bool ShowUpgradeButton { get; set; }
        public bool ReadOnlyCode { get; set; }
        public bool ShowRefreshIcon { get; set; }
        public bool ShowHeader { get; set; }
        public bool DisplayHeaderInfo { get; set; }
        public bool WebManagerStaticLink { get; set; }
    }
}
