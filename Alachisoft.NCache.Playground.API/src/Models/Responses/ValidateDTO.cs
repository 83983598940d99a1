/*
 * Base response with a single IsValid flag, which is false by default.
 */
namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class ValidateDTO
    {
        public ValidateDTO()
        {
            
        }
        public bool IsValid { get; set; }
    }
}
