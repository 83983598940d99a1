/*
 * Carries a single path string as the request body.
 */
namespace Alachisoft.NCache.Playground.API.Models.Requests
{
    public class RemoveRequest
    {
        public string Path { get; set; }
    }
}
