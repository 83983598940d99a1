/*
 * Cache configuration input: cache name, servers, script path and console-relay ids, on top of
 * OperationsParam.
 */
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Responses
{
    public class ConfigureRequest : OperationsParam
    {
        public string CacheName { get; set; }
        public string Servers { get; set; }
        public string ScriptPath { get; set; }
        public SignalrParam SignalR { get; set; }
    }
}
