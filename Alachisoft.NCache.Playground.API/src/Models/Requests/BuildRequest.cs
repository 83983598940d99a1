/*
 * Build input: the code file name and its code text, plus the ids used for console relaying.
 */
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Requests
{
    public class BuildRequest : OperationsParam
    {
        public string CodeFile { get; set; }
        public string Code { get; set; }
        public SignalrParam SignalR { get; set; }
    }
}
