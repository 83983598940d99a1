using System.Collections;
using System.Text;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// The query-indexed types of a cache: each type gets an id (its position) and keeps the
    /// order of its indexed attributes. The protocol string, as the Java side reads it, is
    /// "typeCount\"" and per type "id\"typeName\"attributeCount\"attribute\"...".
    /// </summary>
    public class TypeInfoMap
    {
        private readonly string _protocolString;

        /// <summary>
        /// indexClasses maps a type name to its indexed attribute names.
        /// </summary>
        public TypeInfoMap(IDictionary indexClasses)
        {
            var text = new StringBuilder().Append(indexClasses.Count).Append('"');
            int id = 0;
            foreach (DictionaryEntry type in indexClasses)
            {
                var attributes = (ICollection)type.Value;
                text.Append(id++).Append('"').Append(type.Key).Append('"').Append(attributes.Count).Append('"');
                foreach (object attribute in attributes)
                    text.Append(attribute).Append('"');
            }
            _protocolString = text.ToString();
        }

        public string ToProtocolString()
        {
            return _protocolString;
        }
    }
}
