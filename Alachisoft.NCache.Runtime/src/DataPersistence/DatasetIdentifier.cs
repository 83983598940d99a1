namespace Alachisoft.NCache.Runtime.DataPersistence
{
    /// <summary>
    /// Names one dataset (table or collection) of a persistence store and says whether it holds
    /// the store's meta data rather than cache data.
    /// </summary>
    public class DatasetIdentifier
    {
        public string DatasetId { get; set; }

        public bool IsMetaDataDataset { get; set; }
    }
}
