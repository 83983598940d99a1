using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Common.DataStructures.Clustered;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheEntry
    {
        /// <summary>The keys the item depends on, each with what it watches; null when it depends on none.</summary>
        public KeyDependencyInfo[] KeysIAmDependingOnWithDependencyInfo { get; set; }

        /// <summary>The keys the item depends on; null when it depends on none.</summary>
        public object[] KeysIAmDependingOn
        {
            get
            {
                KeyDependencyInfo[] infos = KeysIAmDependingOnWithDependencyInfo;
                if (infos == null) return null;
                object[] keys = new object[infos.Length];
                for (int i = 0; i < infos.Length; i++)
                    keys[i] = infos[i].Key;
                return keys;
            }
        }

        /// <summary>The keys of the items that depend on this one, each with its <see cref="KeyDependencyInfo"/>; null when none does.</summary>
        public HashVector KeysDependingOnMe { get; set; }

        /// <summary>The data group the item belongs to; null when it belongs to none.</summary>
        public GroupInfo GroupInfo { get; set; }

        /// <summary>The write-through provider the item's changes are written with; null for the default one.</summary>
        public string ProviderName { get; set; }

        /// <summary>A copy of the entry without its value, to travel where only the rest is needed.</summary>
        public virtual CacheEntry CloneWithoutValue()
        {
            CacheEntry clone = DeepClone(null, true);
            clone.Value = null;
            return clone;
        }
    }
}
