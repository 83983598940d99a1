/*
 * Carries one exported or imported record as a key, a dataset id and serialized data, all strings;
 * the parameterless constructor starts them empty rather than null.
 */
namespace Alachisoft.NCache.PersistenceProviders.Management
{
    public class JSONDocument
    {
        public string Key { get; set; }
        public string DatasetID { get; set; }
        public string Data { get; set; }

        public JSONDocument(string _key, string _datasetID, string _data)
        {
            Key = _key;
            DatasetID = _datasetID;
            Data = _data;
        }

        public JSONDocument()
        {
            Key = string.Empty;
            DatasetID = string.Empty;
            Data = string.Empty;
        }
    }
}
