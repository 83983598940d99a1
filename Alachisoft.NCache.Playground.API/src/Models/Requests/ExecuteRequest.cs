/*
 * Execution input that adds only the console-relay ids to the inherited operation fields.
 */
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Requests
{
    public class ExecuteRequest : OperationsParam
    { 
        public SignalrParam SignalR { get; set; }
        
    }
}
