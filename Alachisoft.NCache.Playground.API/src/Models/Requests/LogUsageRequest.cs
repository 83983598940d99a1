/*
 * Four free-text fields that describe one usage event: page, level, activity and sample language.
 */
namespace Alachisoft.NCache.Playground.API.Models.Requests
{
    public class LogUsageRequest
    {
        public string Page { get; set; }
        public string Level { get; set; }
        public string ActivityType { get; set; }
        public string SampleLang { get; set; }
    }
}
