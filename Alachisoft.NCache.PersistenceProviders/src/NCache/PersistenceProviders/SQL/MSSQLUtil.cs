/*
 * Builds SQL Server statement text for a cache-entry table keyed by id and dataset and for a
 * meta-info table, and runs schema setup and bulk writes. Query builders only return text, and
 * callers bind its @key, @dsId, @valN and @tagN parameters. The entry reads and the count filter
 * on is_deleted = 0, so soft-deleted rows stay hidden. CreateTableIfNotExists probes for the
 * entries table and, only when it is absent, calls CreateTable to create tables, a table type and
 * stored procedures. UpsertCacheTable and UpsertMetaInfoTable pack entries into a DataTable and
 * pass it as one table-valued parameter to those procedures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Alachisoft.NCache.PersistenceProviders.Util;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.PersistenceProviders.SQL
{
    public class MSSQLUtil : RelationalDBBase
    {
        /// <summary>
        /// Master drops the database name from the connection string, while PersistenceDatabase
        /// keeps it as given; see GetConnectionString.
        /// </summary>
        public enum ConnectionMode { Master = 0, PersistenceDatabase = 1 }
        private static MSSQLUtil instance;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static MSSQLUtil Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MSSQLUtil();

                }
                return instance;
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any ']' inside, so the whole name stays one
        /// identifier. For example, "a]b" becomes "[a]]b]" and null becomes "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        public string CreateInsertSingleQuery()
        {
            return "INSERT into " + StringConstants.tableName + " WITH (ROWLOCK) (" + StringConstants.keyColName + ", "
                + StringConstants.valColName + ", " + StringConstants.datasetColName + ", " + StringConstants.is_deleted + ") values(@val1, @val2, @val3, 0)";
        }

        public string CreateUpdateSingleQuery()
        {
            return "UPDATE " + StringConstants.tableName + " WITH (ROWLOCK) SET " + StringConstants.valColName +
                " = @val2 WHERE " + StringConstants.keyColName + " = @val1 AND " + StringConstants.datasetColName + " = @val3";
        }

        public string CreateUpsertSingleQuery()
        {
            return "UPDATE " + StringConstants.tableName + " WITH (ROWLOCK) \r\n                SET " + StringConstants.valColName + " = @val2 " +
                "\r\n                WHERE " + StringConstants.keyColName + " = @val1 AND " + StringConstants.datasetColName + " = @val3;\r\n                " +
                "IF @@ROWCOUNT = 0 " +
                "\r\n                BEGIN " +
                "\r\n                  INSERT into " + StringConstants.tableName + " WITH (ROWLOCK) (" +
                StringConstants.keyColName + ", " + StringConstants.valColName + ", " + StringConstants.datasetColName + ", " + StringConstants.is_deleted + ") values(@val1, @val2, @val3, 0);\r\n                END\r\n            ";
        }

        public override string CreateSelectSingleRecordQuery(string schema="")
        {
            return "Select " + StringConstants.valColName + " from " + StringConstants.tableName
                        + " where " + StringConstants.keyColName + " = @key and " + StringConstants.datasetColName
                        + " = @dsId and " + StringConstants.is_deleted + " =0";
        }

        /// <summary>
        /// The meta table has no dataset or deletion columns, so the lookup is by key alone.
        /// </summary>
        public override string CreateMetaInfoFetchRecordQuery(string schema = "")
        {
            return "Select " + StringConstants.valColName + " from " + StringConstants.metaInfoTableName
                        + " where " + StringConstants.keyColName + " = @key";
        }

        public override string CreateSelectMultipleRecordQuery(ICollection<string> keys, out string[] paramNames, string schema = "")
        {
            return QueryFormatter.GetFormattedInClauseQuery("Select " + StringConstants.keyColName + "," +
                   StringConstants.valColName + " from " + StringConstants.tableName + " where " + StringConstants.keyColName
                   + " In ({0}) and " + StringConstants.datasetColName + " = @dsId and "+StringConstants.is_deleted+" =0"
                   , keys, out paramNames);
        }

        public override string CreateSelectDatasetQuery(string schema = "")
        {
            return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + StringConstants.tableName
                        + " where " + StringConstants.datasetColName + " = @dsId and "+StringConstants.is_deleted +" =0";
        }

        /// <summary>
        /// Returns every meta row without a filter.
        /// </summary>
        public override string CreateSelectMetaInfoQuery(string schema = "")
        {
                return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + StringConstants.metaInfoTableName;
        }

        /// <summary>
        /// Deletes the row outright, but only when it is not soft-deleted, so a flagged row with
        /// the same key stays.
        /// </summary>
        public override string CreateRemoveSingleRecordQuery(string schema = "")
        {
                return "delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " + StringConstants.keyColName + " = @key and " + StringConstants.datasetColName
                        + " = @dsId and  " + StringConstants.is_deleted+ " = 0";
        }
        public override string CreateRemoveSingleRecordQueryForMetaInfo(string schema = "")
        {
                return "delete from " + StringConstants.metaInfoTableName + " WITH (ROWLOCK) where " + StringConstants.keyColName + " = @key";
        }

        /// <summary>
        /// Unlike the single removal, this has no is_deleted condition, so both flagged and live
        /// rows for the listed keys are removed.
        /// </summary>
        public string CreateRemoveMultipleRecordQuery(ICollection<string> keys, out string[] paramNames)
        {
            return QueryFormatter.GetFormattedInClauseQuery("delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " + StringConstants.keyColName + " In ({0}) and " + StringConstants.datasetColName
                       + " = @dsId", keys, out paramNames);
        }

        /// <summary>
        /// Removes every row of one dataset, flagged or not.
        /// </summary>
        public string CreateRemoveDatasetQuery()
        {
                return "delete from " + StringConstants.tableName + " WITH (ROWLOCK) where " + StringConstants.datasetColName + " = @dsId";
        }

        /// <summary>
        /// Removes every row of every dataset and leaves the table itself in place.
        /// </summary>
        public override string CreateClearQuery(string schema = "")
        {
                return "delete from " + StringConstants.tableName + " ";
        }

        /// <summary>
        /// Also empties the entries table for all datasets, with a ROWLOCK hint, and drops neither
        /// the table nor the database.
        /// </summary>
        public override string CreateDeleteDatabaseQuery(string schema = "")
        {
                return "DELETE FROM " + StringConstants.tableName + " WITH (ROWLOCK);";
        }

        public string CreateDropDatabaseQuery(string database)
        {
            return "DROP DATABASE " + QuoteIdentifier(database);
        }

        /// <summary>
        /// Counts only the live rows of the given dataset.
        /// </summary>
        public override string CreateCountQuery(string schema = "")
        {
                return "SELECT COUNT(*) FROM " + StringConstants.tableName + " WHERE " + StringConstants.datasetColName + " = @dsId and " + StringConstants.is_deleted + " =0";
        }

        /// <summary>
        /// Same text that CreatePersistenceType runs. The key and dataset widths match the entries
        /// table's id and dataset_id columns.
        /// </summary>
        public string CreatePersistenceTypeQuery()
        {
            return @"
                CREATE TYPE PersistenceTableType AS TABLE
                ([key] VARCHAR(1024),
                [value] NVARCHAR(max),
                dataset VARCHAR(255),
                is_deleted bit
                )
                ";
        }

        /// <summary>
        /// Uses a double-quoted name and doubles embedded quotes, so a"b is written as "a""b".
        /// AUTO_CLOSE OFF keeps the database open after its last connection closes.
        /// </summary>
        public string CreateDatabaseQuery(string databaseName)
        {
            return string.Format("CREATE DATABASE \"{0}\"; ALTER DATABASE \"{0}\" SET AUTO_CLOSE OFF", databaseName?.Replace("\"", "\"\""));
        }

        /// <summary>
        /// Turns on READ_COMMITTED_SNAPSHOT, so read-committed readers see the last committed row
        /// version instead of waiting on writers' locks. The statement runs on the caller's open
        /// connection.
        /// </summary>
        public void ConfigureTransactionMode(DbConnection conn, string dbName)
        {
            string configureAutoClose = @"
                ALTER DATABASE " + QuoteIdentifier(dbName) + " SET READ_COMMITTED_SNAPSHOT ON\r\n" +
                                        "            ";
            ExecuteNonQuery(configureAutoClose, conn);
        }

        /// <summary>
        /// Single-user mode with ROLLBACK IMMEDIATE rolls back other sessions' open transactions
        /// and disconnects them.
        /// </summary>
        public string CreateSetSingleUSerQuery(string databaseName)
        {
            return "ALTER DATABASE " + QuoteIdentifier(databaseName) + " SET single_user WITH ROLLBACK IMMEDIATE";
        }

        /// <summary>
        /// The connection must be an open SqlConnection, and any other DbConnection type fails the
        /// cast with InvalidCastException.
        /// </summary>
        public override void ExecuteNonQuery(string query, DbConnection conn)
        {
            using (SqlCommand createCommand = new SqlCommand(query, (SqlConnection)conn))
            {
                createCommand.ExecuteNonQuery();
            }
        }

        public string GetConnectionString(string connectionString, ConnectionMode connectionMode = ConnectionMode.PersistenceDatabase)
        {
            // Master mode clears Initial Catalog, so the login lands in its server default
            // database, which allows CREATE or DROP DATABASE without being connected to the
            // target.
            if (connectionMode == ConnectionMode.Master)
            {
               return new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = string.Empty
                }.ConnectionString;
            }

            return connectionString;
        }

        public override void CreateTableIfNotExists(string DBConnectionString, string schema = "")
        {
            // OBJECT_ID with type 'U' is non-null only for an existing user table. The CASE turns
            // that into int 1 or 0, which the cast to int below relies on.
            string createTableIfNotExists = "SELECT CASE WHEN OBJECT_ID('dbo."+ PersistenceProviderFactory.PersistenceTableName + "', 'U') IS NOT NULL THEN 1 ELSE 0 END";


            using (SqlConnection conn = new SqlConnection(GetConnectionString(DBConnectionString)))
            {
                try
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(createTableIfNotExists, conn))
                    {
                        // Only the entries table is probed, so when it exists nothing else is
                        // created, even if the meta table or procedures are absent.
                        if ((int)cmd.ExecuteScalar() == 0)
                        {
                            CreateTable(conn);
                        }
                    }
                }
                finally
                {
                    conn?.Close();
                }
            }
        }

        public override void UpsertMetaInfoTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo,
                        string DBConnectionString, bool isDelete = false, string schema = "")
        {
            // An empty dataset id raises ArgumentNullException and a null dictionary raises
            // ArgumentException, both before any connection opens. An empty dictionary still runs
            // the procedure with zero rows.
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (storageEntriesInfo == null)
            {
                throw new ArgumentException("value");
            }

            DataTable cacheItemsDt = CreateCacheItemsDatatable();

            foreach (KeyValuePair<string, StorageEntryInfo> cacheItem in storageEntriesInfo)
            {
                DataRow row = cacheItemsDt.NewRow();

                row["key"] = cacheItem.Key;
                row["value"] = cacheItem.Value.Data;
                row["dataset"] = dataSetIdentifier.DatasetId;
                // isDelete applies one flag to every row in the batch.
                row["is_deleted"] = isDelete ? 1 : 0;

                cacheItemsDt.Rows.Add(row);
            }

            using (SqlConnection conn = new SqlConnection(GetConnectionString(DBConnectionString)))
            {
                try
                {
                    conn.Open();
                    // The procedure call runs in one transaction. If ExecuteNonQuery throws,
                    // Commit is skipped and disposing the transaction rolls the batch back.
                    using (SqlTransaction tran = conn.BeginTransaction())
                    {
                        using (SqlCommand cCommand = new SqlCommand("sp_meta_upsert", conn, tran))
                        {
                            cCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            // pass the table type as a parameter
                            SqlParameter demographic = new SqlParameter("@inCacheItemsTable", SqlDbType.Structured);
                            // TypeName must name the table type created by CreatePersistenceType,
                            // or SQL Server rejects the parameter.
                            demographic.TypeName = "PersistenceTableType";
                            demographic.Value = cacheItemsDt;
                            cCommand.Parameters.Add(demographic);
                            cCommand.ExecuteNonQuery();
                            tran.Commit();
                        }
                    }
                }
                finally
                {
                    conn?.Close();
                }
            }
        }
        public override void UpsertCacheTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo, string DBConnectionString, bool isDelete = false, string schema = "")
        {
            if (string.IsNullOrEmpty(dataSetIdentifier.DatasetId))
            {
                throw new ArgumentNullException("datasetId");
            }

            if (storageEntriesInfo == null)
            {
                throw new ArgumentException("value");
            }

            DataTable cacheItemsDt = CreateCacheItemsDatatable();
            
            foreach (KeyValuePair<string, StorageEntryInfo> cacheItem in storageEntriesInfo)
            {
                DataRow row = cacheItemsDt.NewRow();

                row["key"] = cacheItem.Key;
                row["value"] = cacheItem.Value.Data;
                row["dataset"] = dataSetIdentifier.DatasetId;
                // With isDelete true, sp_bulk_upsert keeps a matched row's stored value and only
                // sets the flag, while an unmatched key is still inserted with its value and the
                // flag set. With false, values are overwritten and flags cleared.
                row["is_deleted"] = isDelete? 1: 0 ;

                cacheItemsDt.Rows.Add(row);
            }

            using (SqlConnection conn = new SqlConnection(GetConnectionString(DBConnectionString)))
            {
                try
                {
                    conn.Open();
                    
                    using (SqlTransaction tran = conn.BeginTransaction())
                    {
                        using (SqlCommand cCommand = new SqlCommand("sp_bulk_upsert", conn, tran))
                        {
                            cCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            // pass the table type as a parameter
                            SqlParameter demographic = new SqlParameter("@inCacheItemsTable", SqlDbType.Structured);
                            demographic.TypeName = "PersistenceTableType";
                            demographic.Value = cacheItemsDt;
                            cCommand.Parameters.Add(demographic);
                            cCommand.ExecuteNonQuery();
                            tran.Commit();
                        }

                    }
                }
                finally
                {
                    conn?.Close();
                }
            }
        }
        
        /// <summary>
        /// Puts the named database into single-user mode to disconnect other sessions, then clears
        /// this process's connection pools so no pooled connection still holds the database. The
        /// connection string is used as given.
        /// </summary>
        public void CloseExistingDatabaseConnections(string databaseName, string DBConnectionString)
        {
            string closeExistingDBConnections = "ALTER DATABASE " + QuoteIdentifier(databaseName) + " SET single_user WITH ROLLBACK IMMEDIATE";

            using (SqlConnection conn = new SqlConnection(GetConnectionString(DBConnectionString)))
            {
                try
                {
                    conn.Open();

                    using (SqlCommand command = conn.CreateCommand())
                    {
                        command.CommandText = closeExistingDBConnections;

                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    conn?.Close();
                    // Clearing the pools sits in finally, so it happens even when the ALTER fails.
                    SqlConnection.ClearAllPools();
                }
            }
        }

        public override void CreateCacheEntriesTable(DbConnection conn, string schema = "")
        {
            // IF NOT EXISTS makes repeat runs harmless, and the primary key on (id, dataset_id)
            // lets one key exist once per dataset.
            string createCacheTable = @"
                IF NOT EXISTS (SELECT * FROM sys.objects
                WHERE object_id = OBJECT_ID(N'[dbo].["+ PersistenceProviderFactory.PersistenceTableName + @"]') AND type in (N'U'))

                BEGIN
                CREATE TABLE " + PersistenceProviderFactory.PersistenceTableName + @" (
                    id varchar(1024)  NOT NULL,
                    item_value nvarchar(max)  NOT NULL,
                    dataset_id varchar(255)  NOT NULL,
                    is_deleted bit NOT NULL,
                    CONSTRAINT id PRIMARY KEY (id, dataset_id)
                );
                END
                ";
            ExecuteNonQuery(createCacheTable, conn);
        }


        public override void CreateMetaInfoTable(DbConnection conn, string schema = "")
        {
            // creation_dtime defaults to the insert time, and the primary key is id alone.
            string createMetaTable = @"
                IF NOT EXISTS (SELECT * FROM sys.objects
                WHERE object_id = OBJECT_ID(N'[dbo].["+ PersistenceProviderFactory.MetaDataTableName + @"]') AND type in (N'U'))

                BEGIN
                CREATE TABLE " + PersistenceProviderFactory.MetaDataTableName + @" (
                    id varchar(1024)  NOT NULL,
                    item_value varchar(max)  NOT NULL,
                    creation_dtime datetime default GetDate(),
                    CONSTRAINT meta_info_id PRIMARY KEY (id)
                );
                END
                ";
            ExecuteNonQuery(createMetaTable, conn);
        }

        public void CreatePersistenceType(DbConnection conn)
        {
            // There is no existence check, so running this where PersistenceTableType already
            // exists fails. Both upsert procedures take this type as their parameter.
            string persistenceTypeQuery = @"
                CREATE TYPE PersistenceTableType AS TABLE
                ([key] VARCHAR(1024),
                [value] NVARCHAR(max),
                dataset VARCHAR(255),
                is_deleted bit
                )
                ";

            ExecuteNonQuery(persistenceTypeQuery, conn);
        }

        public override void CreateBulkUpsertProcedure(DbConnection conn, string schema = "")
        {
            // Matches on key and dataset. A matched row keeps its old value when the incoming flag
            // is 1 and takes the new value when it is 0, and its flag is always copied. Unmatched
            // rows are inserted as sent.
            string bulkInsertQuery = @"
                CREATE PROCEDURE sp_bulk_upsert
                (
                        @inCacheItemsTable [dbo].[PersistenceTableType] readonly
                )
                AS
                BEGIN
                    MERGE nc_cache_entries AS dbCacheItems
                    USING @inCacheItemsTable AS tempCacheItems
                    ON (dbCacheItems.id = tempCacheItems.[key] AND dbCacheItems.dataset_id = tempCacheItems.dataset)

                    WHEN MATCHED THEN
                        UPDATE SET item_value = case when tempCacheItems.[is_deleted] = 0 
                                                     then tempCacheItems.[value] 
                                                     else item_value end,
                                    is_deleted=tempCacheItems.[is_deleted]

                    WHEN NOT MATCHED THEN
                        INSERT ([id], [item_value], [dataset_id],[is_deleted])
                        VALUES (tempCacheItems.[key], tempCacheItems.[value], tempCacheItems.dataset,tempCacheItems.is_deleted);
                END
            ";

            // CREATE PROCEDURE must be the first statement of its batch, so each procedure is sent
            // in its own ExecuteNonQuery call.
            ExecuteNonQuery(bulkInsertQuery, conn);



            // The meta procedure matches on key only and writes just key and value, ignoring
            // dataset and is_deleted from the table parameter.
            string metaUpsertQuery = @"
                CREATE PROCEDURE sp_meta_upsert
                (
                        @inCacheItemsTable [dbo].[PersistenceTableType] readonly
                )
                AS
                BEGIN
                    MERGE nc_meta_info AS dbCacheItems
                    USING @inCacheItemsTable AS tempCacheItems
                    ON (dbCacheItems.Id = tempCacheItems.[key] )

                    WHEN MATCHED THEN
                        UPDATE SET item_value = tempCacheItems.[value]
				

                    WHEN NOT MATCHED THEN
                        INSERT (id, item_value)
                        VALUES (tempCacheItems.[key], tempCacheItems.[value]);
                END              
            ";

            ExecuteNonQuery(metaUpsertQuery, conn);

        }

        public override void CreateClearSoftDeletedRowsProcedure(DbConnection conn, string schema = "")
        {
            // The procedure hard-deletes all soft-deleted entry rows once @retentionMinutes have
            // passed since the last cleanup, or since creation_dtime if none has run, and then
            // records the current time as last-delete-dtime. For example, with 60 minutes and a
            // last cleanup at time T, a call at T+30 deletes nothing, while a call at T+65 deletes
            // every flagged row and stores T+65. A missing creation_dtime row is inserted with the
            // current time on the first call.
            string query = @"
                	CREATE PROCEDURE [dbo].[clear_soft_deleted_rows] 	@retentionMinutes int
                    AS
                    BEGIN
                    DECLARE @lastDeletionTime nvarchar(Max);
	                DECLARE @creationTime nvarchar(Max);
	                DECLARE @nextDate datetime;
	                DECLARE @currentDate datetime=GetDate();

                    SELECT @lastDeletionTime = item_value FROM dbo.nc_meta_info   where                                  
                                            id='last-delete-dtime';

	                SELECT @creationTime = item_value FROM dbo.nc_meta_info   where                                  
                        id='creation_dtime' ; 
			

	                IF @creationTime is null or @creationTime=''                  
	                BEGIN
		                set @creationTime=@currentDate;
		                INSERT into nc_meta_info (id, item_value)
                            VALUES ('creation_dtime',@currentDate);
	                END
	
	                IF ((@lastDeletionTime is null or @lastDeletionTime=''))       
		                BEGIN            
			                set @nextDate =DateAdd(minute,@retentionMinutes, CONVERT(datetime, @creationTime))
		                END
	                ELSE
		                Begin
		                set @nextDate =DateAdd(minute,@retentionMinutes, CONVERT(datetime, @lastDeletionTime))
		                end
		                
	                IF (@currentDate>@nextDate)
	                BEGIN
		                delete from nc_cache_entries where is_deleted=1
		                IF @lastDeletionTime is null or @lastDeletionTime=''                  
			                BEGIN
				                INSERT into nc_meta_info (id, item_value)
				                VALUES ('last-delete-dtime',@currentDate);
			                END
		                ELSE
			                BEGIN
				                update nc_meta_info  set item_value=@currentDate where id='last-delete-dtime';
			                END
			
	                END
                END

            ";

            ExecuteNonQuery(query, conn);
            // Seeds creation_dtime at setup. When the row already exists the insert breaks the
            // meta primary key, and the empty catch swallows that and any other failure so setup
            // continues.
            try
            {
                query = @"INSERT into nc_meta_info (id, item_value)
                            VALUES ('creation_dtime',GETDATE());";

                ExecuteNonQuery(query, conn);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Order matters: the tables come first, then the table type before the procedures whose
        /// parameter uses it. The cleanup procedure is last because its trailing insert writes into
        /// the meta table.
        /// </summary>
        public override void CreateTable(DbConnection conn, string schema = "")
        {
            CreateCacheEntriesTable(conn);
            CreateMetaInfoTable(conn);
            CreatePersistenceType(conn);
            CreateBulkUpsertProcedure(conn);
            CreateClearSoftDeletedRowsProcedure(conn);
        }
    }
}
