/*
 * Defines the database-neutral contract for persistence providers: abstract builders for SQL text
 * and abstract schema-setup and batch-upsert operations that a subclass such as OracleUtil
 * implements. It also supplies shared helpers: a connection test, the two DataTable shapes whose
 * column names the database-side XML parsing depends on, and a parser that turns a dataset id into
 * a bucket number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using Alachisoft.NCache.PersistenceProviders.Util;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.SQL
{
    public abstract class RelationalDBBase
    {
        protected RelationalDBBase()
        {

        }

        public abstract void ExecuteNonQuery(string query, DbConnection conn);
        #region Statements
        public abstract string CreateSelectSingleRecordQuery(string schema = "");
        public abstract string CreateMetaInfoFetchRecordQuery(string schema = "");
        public abstract string CreateSelectMultipleRecordQuery(ICollection<String> keys, out string[] paramNames, string schema = "");
        public abstract string CreateSelectDatasetQuery(string schema = "");
        public abstract string CreateSelectMetaInfoQuery(string schema = "");
        public abstract string CreateRemoveSingleRecordQuery(string schema = "");
        public abstract string CreateRemoveSingleRecordQueryForMetaInfo(string schema = "");
        public abstract string CreateClearQuery(string schema = "");
        public abstract string CreateDeleteDatabaseQuery(string user = "");
        public abstract string CreateCountQuery(string schema = "");

        #endregion

        #region Operations

        /// <summary>
        /// Opens and then closes the connection. Any error from Open reaches the caller after the
        /// finally block closes it.
        /// </summary>
        public void TestDBConnection(DbConnection conn)
        {
            try
            {
                conn.Open();
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// The column names key, value, dataset and is_deleted become the XML element names when
        /// the table is serialized. Renaming one breaks the match with the PATH clauses in the
        /// upsert procedures. The table name is set only when it is not blank.
        /// </summary>
        public DataTable CreateCacheItemsDatatable(string tableName = "")
        {
            DataTable table = new DataTable();
            if (!String.IsNullOrWhiteSpace(tableName))
            {
                table.TableName = tableName;
            }
            table.Columns.Add(new DataColumn("key", typeof(string)));
            table.Columns.Add(new DataColumn("value", typeof(string)));
            table.Columns.Add(new DataColumn("dataset", typeof(string)));
            table.Columns.Add(new DataColumn("is_deleted", typeof(int)));
            return table;
        }

        /// <summary>
        /// Builds the meta-info shape, id and item_value, whose names the upsert_meta_data
        /// procedure reads.
        /// </summary>
        public DataTable CreateMetaInfoDatatable(string tableName = "")
        {
            DataTable table = new DataTable();
            if (!String.IsNullOrWhiteSpace(tableName))
            {
                table.TableName = tableName;

            }
            table.Columns.Add(new DataColumn("id", typeof(string)));
            table.Columns.Add(new DataColumn("item_value", typeof(string)));
            return table;
        }

        /// <summary>
        /// Removes every "ce_" from the dataset id and parses the rest as an int, so "ce_42" gives
        /// 42. The metadata dataset returns -1. A remainder that is not numeric makes
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        public int GetBucketIdFromDatasetId(DatasetIdentifier dsId)
        {
            if (!dsId.IsMetaDataDataset)
            {
                return Convert.ToInt32(dsId.DatasetId.Replace("ce_", ""));
            }

            return -1;
        }


        public abstract void CreateTableIfNotExists(string DBConnectionString, string schema = "");

        public abstract void UpsertMetaInfoTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo, string DBConnectionString, bool isDelete = false, string schema = "");
        public abstract void UpsertCacheTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo, string DBConnectionString, bool isDelete = false, string schema = "");

        public abstract void CreateCacheEntriesTable(DbConnection conn, string schema = "");
        public abstract void CreateMetaInfoTable(DbConnection conn, string schema = "");
        public abstract void CreateBulkUpsertProcedure(DbConnection conn, string schema = "");
        public abstract void CreateClearSoftDeletedRowsProcedure(DbConnection conn, string schema = "");
        public abstract void CreateTable(DbConnection conn, string schema = "");
        #endregion
    }

}
