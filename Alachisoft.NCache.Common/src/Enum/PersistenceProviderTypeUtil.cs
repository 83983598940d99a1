using System;

namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// Reads a persistence provider type from its configured name.
    /// </summary>
    public static class PersistenceProviderTypeUtil
    {
        public static PersistenceProviderType GetPersistenceProvider(string providerType)
        {
            return (PersistenceProviderType)System.Enum.Parse(typeof(PersistenceProviderType), providerType, true);
        }

        /// <summary>The configured name of a provider type.</summary>
        public static string GetPersistenceProvider(PersistenceProviderType providerType)
        {
            return providerType.ToString();
        }

        /// <summary>The name a page shows for a configured provider type; empty when none is configured.</summary>
        public static string GetPersistenceProviderDisplayName(string providerType)
        {
            if (string.IsNullOrEmpty(providerType))
                return string.Empty;
            return GetPersistenceProvider(providerType) == PersistenceProviderType.DBProvider ? "Database" : "LiteDB";
        }
    }
}
