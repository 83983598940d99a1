using System.Collections.Generic;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>A type-argument handler of a generic compact class: the compact classes it registers.</summary>
    public class GenericArgumentType
    {
        public string ID { get; set; }

        public List<CompactClass> GenericArgsCompactTypeList { get; set; }

        public CompactClass[] GenericArgsCompactTypes
        {
            get { return GenericArgsCompactTypeList?.ToArray(); }
            set { GenericArgsCompactTypeList = value == null ? null : new List<CompactClass>(value); }
        }
    }
}
