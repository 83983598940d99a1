/*
 * Carries a single level string as the request body.
 */
namespace Alachisoft.NCache.Playground.API.Models.Requests
{
    public class OptionsRequest
    {
        public string Level { get; set; }
    }
}
