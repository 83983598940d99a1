using System.Collections.Generic;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The types a cache's configuration shares between .NET and Java clients; read alone (the cmdlets' and web manager's import files) as its own root.</summary>
    [ConfigurationRoot("data-sharing")]
    public class DataSharing
    {
        public List<Type> TypesList { get; set; } = new List<Type>();

        [ConfigurationSection("type")]
        public Type[] Types
        {
            get { return TypesList?.ToArray(); }
            set { TypesList = value == null ? null : new List<Type>(value); }
        }
    }
}
