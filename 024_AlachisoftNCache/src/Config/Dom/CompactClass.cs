using System.Collections.Generic;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A class registered for compact serialization in a cache's configuration, with its type id.</summary>
    public class CompactClass
    {
        public string ID { get; set; }

        /// <summary>The handlers of the generic class's type arguments.</summary>
        public List<GenericArgumentType> GenericArgumentTypeList { get; set; }
    }
}
