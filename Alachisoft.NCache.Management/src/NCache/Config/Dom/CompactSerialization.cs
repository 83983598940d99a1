using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// The classes a cache serializes in the compact form, the <c>compact-serialization</c> element of its
    /// <c>cache-settings</c>: <c>&lt;compact-class id="3001" handle="Shop.Product" assembly="Shop" type="net" generic="False"/&gt;</c>.
    /// </summary>
    [Serializable]
    public class CompactSerialization
    {
        public List<CompactClass> CompactClassList { get; set; } = new List<CompactClass>();

        [ConfigurationSection("compact-class")]
        public CompactClass[] CompactClasses
        {
            get { return CompactClassList?.ToArray(); }
            set { CompactClassList = value == null ? null : new List<CompactClass>(value); }
        }
    }
}
