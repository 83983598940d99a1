/*
 * Wraps one string in a Data field for responses.
 */
namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class StringResponse
    {
        public StringResponse()
        {
            
        }
        
        public string Data { get; set; }
    }
}
