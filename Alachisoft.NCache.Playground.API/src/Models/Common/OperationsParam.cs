/*
 * Base for request models; SampleLang holds "dotnet" unless a caller sets another value.
 */
using System.Collections.Generic;

namespace Alachisoft.NCache.Playground.API.Models.Common
{
    public class OperationsParam
    {
        public IList<string> OperationType { get; set; }
        public string SampleLang { get; set; } = "dotnet";
    }
}
