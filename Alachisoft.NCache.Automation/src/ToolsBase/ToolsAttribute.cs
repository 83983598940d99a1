/*
 * Plain data holders: a JSON attribute's name with its token type, and a list of objects.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    public struct JsonAttribute
    {
        public string attributeName;
        public JTokenType attributeType;
    }
    public struct JsonObject
    {
        public List<object> objects;
    }
}
