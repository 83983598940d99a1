/*
 * Names the entries and meta tables and their columns for the SQL Server query builders. The two
 * table names must equal the factory's PersistenceTableName and MetaDataTableName, which the setup
 * SQL uses.
 */
namespace Alachisoft.NCache.PersistenceProviders.Util
{
    internal class StringConstants
    {
        public static readonly string tableName = "nc_cache_entries";
        public static readonly string metaInfoTableName = "nc_meta_info";
        public static readonly string keyColName = "id";
        public static readonly string valColName = "item_value";
        public static readonly string datasetColName = "dataset_id";
        public static readonly string is_deleted = "is_deleted";
        public static readonly string metaInfoDatasetIdName = "metainfo_1";
    }
}
