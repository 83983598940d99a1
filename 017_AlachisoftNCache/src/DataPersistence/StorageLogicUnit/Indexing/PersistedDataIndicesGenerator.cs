namespace Alachisoft.NCache.Cache.DataPersistence.StorageLogicUnit.Indexing
{
    /// <summary>
    /// Builds the query indices of entries loaded from a persistence store.
    /// </summary>
    internal interface IPersistedDataIndicesGenerator
    {
    }

    internal class PersistedDataIndicesGenerator : IPersistedDataIndicesGenerator
    {
        private readonly string _cacheName;
        private readonly bool _isEncryptionEnabled;

        public PersistedDataIndicesGenerator(string cacheName, bool isEncryptionEnabled)
        {
            _cacheName = cacheName;
            _isEncryptionEnabled = isEncryptionEnabled;
        }
    }
}
