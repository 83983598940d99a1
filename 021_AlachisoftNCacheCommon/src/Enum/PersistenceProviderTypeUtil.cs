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
    }
}
