/*
 * Extends the protobuf dump-cache item with a payload property that holds a record's value as a
 * JSON token.
 */
using System.Management.Automation;
using System.Xml.Serialization;

using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    internal class DumpRecord : Alachisoft.NCache.Common.Protobuf.DumpCacheItem
    {
        public Newtonsoft.Json.Linq.JToken payload { get; set; }
    }
}
