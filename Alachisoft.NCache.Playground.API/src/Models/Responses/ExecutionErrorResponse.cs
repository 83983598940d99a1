/*
 * Pairs an error text with the process id it belongs to.
 */
namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class ExecutionErrorResponse
    {
        public ExecutionErrorResponse()
        {
            
        }
        public string Error { get; set; }
        public string processId { get; set; }
    }
}
