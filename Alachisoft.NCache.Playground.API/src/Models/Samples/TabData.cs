/*
 * One tab of a sample: method, URI, code text, details and flags for which panels and actions it
 * enables.
 */
using Alachisoft.NCache.Playground.API.Models.Common;

namespace Alachisoft.NCache.Playground.API.Models.Samples
{
    public class TabData : OperationsDetail
    {
        public string MethodName { get; set; }
        public string WebURI { get; set; }
        public string Code { get; set; }
        public bool Executable { get; set; }
        public bool ActiveTab { get; set; }
        public bool Logs { get; set; }
        public bool Browser { get; set; }
        public bool Console { get; set; }
        public bool HowTo { get; set; }
        public string Details { get; set; }
    }
}
