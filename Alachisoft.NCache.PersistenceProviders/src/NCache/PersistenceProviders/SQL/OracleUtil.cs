/*
 * Builds the Oracle SQL text and runs the Oracle commands that persist cache entries and metadata
 * under a given schema. CreateTable sets up the schema: the entries and meta-info tables, a
 * tablespace quota, and the stored procedures. At run time, UpsertCacheTable and
 * UpsertMetaInfoTable turn each batch into a DataTable, serialize it to XML and pass it as one
 * CLOB to a stored procedure that merges the rows. The Create...Query methods only return SQL text
 * with bind placeholders such as :key and :dsId for callers to bind and run. Every statement puts
 * the schema name in front of the table or procedure names, so an empty or null schema is rejected
 * up front.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Oracle.ManagedDataAccess.Client;
using System.IO;
using System.Data;
using System.Data.Common;
using Alachisoft.NCache.PersistenceProviders.Util;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.PersistenceProviders.Oracle;

namespace Alachisoft.NCache.PersistenceProviders.SQL
{
    public class OracleUtil : RelationalDBBase
    {
        /// <summary>
        /// Backs the Instance property. It stays null until the first read, and one object is then
        /// kept for the life of the process.
        /// </summary>
        private static OracleUtil instance = null;

        /// <summary>
        /// Creates the shared object on first access and returns that same object afterwards. The
        /// constructor is public as well, so code can still create separate instances.
        /// </summary>
        public static OracleUtil Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new OracleUtil();
                }
                return instance;
            }
        }
        #region Statements
        public OracleUtil()
            : base()
        {
        }

        /// <summary>
        /// Creates or replaces three procedures: upsert_cache_data, update_isdeleted_flag and
        /// upsert_meta_data. Each procedure parses a CLOB of XML into rows with XMLTable and MERGEs
        /// those rows into its table. The XPath '/DocumentElement/&lt;name&gt;' and the column
        /// PATHs must match what DataTable.WriteXml produces for the tables built in
        /// RelationalDBBase, whose columns are key, value, dataset and is_deleted, or id and
        /// item_value. DataTable.WriteXml writes its rows under a DocumentElement root.
        /// </summary>
        public override void CreateBulkUpsertProcedure(DbConnection conn, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));

            // Rows match on (id, dataset_id), the composite primary key of the entries table. An
            // unmatched row is inserted; a matched row has its value and soft-delete flag
            // overwritten, so re-sending a key updates it in place.
            string query = @"
                create or replace
                procedure " + schema + @".upsert_cache_data(cacheItems in clob)
                as
                  xml_data  SYS.XMLTYPE;
                begin
                xml_data :=sys.xmltype.createXML(cacheItems);
                MERGE INTO " + schema + "." + PersistenceProviderFactory.PersistenceTableName + @" m USING (
                SELECT 
                        readings.key AS xml_id
                        ,readings.value AS xml_value
                        ,readings.dataset AS xml_dataset
                        ,readings.is_deleted AS xml_deleted
                    FROM 
                        XMLTable('/DocumentElement/" + PersistenceProviderFactory.PersistenceXmlName + @"'
                            PASSING xml_data
                        COLUMNS 
                            key     varchar2(1024)  PATH 'key',
                            value     clob  PATH 'value',
                            dataset     VARCHAR2(255)  PATH 'dataset',
                            is_deleted     NUMBER(1)  PATH 'is_deleted'
                        ) readings) readings ON (m.id = xml_id AND m.dataset_id = xml_dataset)
                    when not matched then insert (id,item_value,dataset_id,is_deleted) values (xml_id,xml_value,xml_dataset,xml_deleted)
                    when matched then update set m.item_value = xml_value, m.is_deleted = xml_deleted;
                end upsert_cache_data;
            ";
            this.ExecuteNonQuery(query, conn);
            // Has the same parsing and matching as upsert_cache_data but no insert branch. Keys in
            // the batch that are not already stored are ignored, and matched rows get both
            // item_value and is_deleted from the XML.
            query = @"
                create or replace
                procedure " + schema + @".update_isdeleted_flag(cacheItems in clob)
                as
                  xml_data  SYS.XMLTYPE;
                begin
                xml_data :=sys.xmltype.createXML(cacheItems);
                MERGE INTO " + schema + "." + PersistenceProviderFactory.PersistenceTableName + @" m USING (
                SELECT 
                        readings.key AS xml_id
                        ,readings.value AS xml_value
                        ,readings.dataset AS xml_dataset
                        ,readings.is_deleted AS xml_deleted
                    FROM 
                        XMLTable('/DocumentElement/" + PersistenceProviderFactory.PersistenceXmlName + @"'
                            PASSING xml_data
                        COLUMNS 
                            key     varchar2(1024)  PATH 'key',
                            value     clob  PATH 'value',
                            dataset     VARCHAR2(255)  PATH 'dataset',
                            is_deleted     NUMBER(1)  PATH 'is_deleted'
                        ) readings) readings ON (m.id = xml_id AND m.dataset_id = xml_dataset)
                    when matched then update set m.item_value = xml_value, m.is_deleted = xml_deleted;
                end update_isdeleted_flag;
            ";
            this.ExecuteNonQuery(query, conn);
            // Meta-info rows match on id alone, with no dataset column, so each metadata key holds
            // one value for the whole schema.
            query = @"
                create or replace
                procedure " + schema + @".upsert_meta_data(metaItems in clob)
                as
                  xml_data  SYS.XMLTYPE;
                begin
                xml_data :=sys.xmltype.createXML(metaItems);
                MERGE INTO " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" m USING (
                SELECT 
                        readings.id AS xml_id
                        ,readings.item_value AS xml_value
                    FROM 
                        XMLTable('/DocumentElement/" + PersistenceProviderFactory.MetaDataXmlName + @"'
                            PASSING xml_data
                        COLUMNS 
                            id     VARCHAR2(1024)  PATH 'id',
                            item_value     clob  PATH 'item_value'
                        ) readings) readings ON (m.id = xml_id )
                    when not matched then insert (id,item_value) values (xml_id,xml_value)
                    when matched then update set m.item_value = xml_value;
                end upsert_meta_data;
            ";
            this.ExecuteNonQuery(query, conn);
        }
        /// <summary>
        /// Creates the meta-info table, keyed by id, with a CLOB value. An OracleException numbered
        /// 955 is swallowed, so the method returns normally in that case; any other Oracle error
        /// propagates.
        /// </summary>
        public override void CreateMetaInfoTable(DbConnection conn, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));

            try
            {
                string query = "CREATE TABLE " + schema + "." +
                               PersistenceProviderFactory.MetaDataTableName +
                               " (id varchar2(1024)  NOT NULL,item_value clob  NOT NULL,CONSTRAINT meta_info_id PRIMARY KEY (id))";
                this.ExecuteNonQuery(query, conn);
            }
            catch (OracleException e)
            {
                if (e.Number != 955) throw;
            }
        }

        /// <summary>
        /// Creates the entries table with primary key (id, dataset_id). The same key can therefore
        /// exist once in each dataset. is_deleted marks soft-deleted rows, which the select queries
        /// skip.
        /// </summary>
        public override void CreateCacheEntriesTable(DbConnection conn, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            try
            {
                string query = "CREATE TABLE " + schema + "." + PersistenceProviderFactory.PersistenceTableName + " (id varchar2(1024)  NOT NULL,item_value clob  NOT NULL,dataset_id varchar2(255)  NOT NULL,is_deleted NUMBER(1) NOT NULL,CONSTRAINT id PRIMARY KEY(id, dataset_id))";

                this.ExecuteNonQuery(query, conn);
            }
            catch (OracleException e)
            {
                // Oracle error 955 is swallowed here, as in CreateMetaInfoTable; every other
                // OracleException is rethrown.
                if (e.Number != 955) throw;
            }
        }
        
        /// <summary>
        /// Returns a DELETE with no WHERE clause, so it removes every row in
        /// StringConstants.tableName: all datasets, live and soft-deleted alike.
        /// </summary>
        public override string CreateClearQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "delete from " + schema + "." + StringConstants.tableName + " ";
        }
        /// <summary>
        /// Installs clear_soft_deleted_rows(retentionMinutes). When called, the procedure takes the
        /// later reference point it knows of, last-delete-dtime or else creation_dtime from the
        /// meta-info table, and adds retentionMinutes. If the current time is past that, it
        /// hard-deletes every row with is_deleted=1 and records the current time as
        /// last-delete-dtime. Example: creation 10:00 and retention 30 give a threshold of 10:30. A
        /// call at 10:31 purges and stores 10:31, so the next purge needs a call after 11:01.
        /// </summary>
        public override void CreateClearSoftDeletedRowsProcedure(DbConnection conn, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            // Times are stored as text in the 'YYYY-MM-DD HH.MI.SS AM' format and parsed back with
            // the same mask, so the meridian decides AM or PM. Round-tripping systimestamp through
            // to_char and to_timestamp drops fractional seconds before the comparison.
            string query = @"
                    CREATE or REPLACE PROCEDURE " + schema + ".clear_soft_deleted_rows(retentionMinutes in integer)" + @"
                    AS
                        lastDeletionTime varchar2(2000);
                        creationTime varchar2(2000);
                        nextDate TIMESTAMP;
                        currentDate TIMESTAMP;
                    BEGIN
                        currentDate := to_timestamp(to_char(systimestamp, 'YYYY-MM-DD HH.MI.SS AM'),'YYYY-MM-DD HH.MI.SS AM');
                        begin
                             select item_value into lastDeletionTime FROM " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" where id='last-delete-dtime';
                        exception
                            when no_data_found then
                              lastDeletionTime := '';
                        end;
                        
                        begin
                             select item_value into creationTime FROM " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" where id='creation_dtime' ; 
                        exception
                            when no_data_found then
                              creationTime := '';
                        end;

                        IF creationTime is null or creationTime='' THEN
                          creationTime :=  to_char(currentDate, 'YYYY-MM-DD HH.MI.SS AM');
                          INSERT into " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" (id, item_value) VALUES ('creation_dtime',creationTime);
                       END IF;
   
                       IF lastDeletionTime is null or lastDeletionTime='' THEN
                          nextDate  := (to_timestamp(creationTime,'YYYY-MM-DD HH.MI.SS AM') + NUMTODSINTERVAL(retentionMinutes, 'MINUTE') );
                       ELSE
                          nextDate  := (to_timestamp(lastDeletionTime,'YYYY-MM-DD HH.MI.SS AM') +  NUMTODSINTERVAL(retentionMinutes, 'MINUTE'));
                       END IF;
   
                       IF currentDate > nextDate THEN
                            delete from " + schema + "." + PersistenceProviderFactory.PersistenceTableName + @" where is_deleted=1;
                            IF lastDeletionTime is null or lastDeletionTime=''  THEN
                              INSERT into " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" (id, item_value) VALUES ('last-delete-dtime',to_char(currentDate, 'YYYY-MM-DD HH.MI.SS AM'));
                            ELSE
                              update " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @"  set item_value=to_char(currentDate, 'YYYY-MM-DD HH.MI.SS AM') where id='last-delete-dtime';
                            END IF;   
                       END IF;
                    END;
            ";
            // The procedure must be created before the seed insert below. The meta-info table must
            // already exist, which CreateTable ensures by creating it first.
            this.ExecuteNonQuery(query, conn);
            // Seeds creation_dtime with the setup time, so the first retention window is counted
            // from when the schema was prepared rather than from the first procedure call.
            try
            {
                query = "INSERT into " + schema + "." + PersistenceProviderFactory.MetaDataTableName + @" (id, item_value) VALUES ('creation_dtime',to_char(systimestamp, 'YYYY-MM-DD HH.MI.SS AM') )";
                this.ExecuteNonQuery(query, conn);
            }
            catch(OracleException e)
            {
                // An OracleException numbered 1 from the seed insert is swallowed; any other
                // Oracle error propagates.
                if (e.Number != 1) throw;
            }
        }
        /// <summary>
        /// Counts only live rows (is_deleted=0) in the dataset bound to :dsId. Soft-deleted entries
        /// are not counted.
        /// </summary>
        public override string CreateCountQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "SELECT COUNT(*) FROM " + schema + "." + StringConstants.tableName + " WHERE " + StringConstants.datasetColName + " = :dsId and " + StringConstants.is_deleted + " =0";
        }

        /// <summary>
        /// DROP USER ... CASCADE removes the Oracle user together with every object it owns,
        /// including the tables and procedures created here.
        /// </summary>
        public override string CreateDeleteDatabaseQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "DROP  USER " + schema+" cascade";
        }

        public override string CreateMetaInfoFetchRecordQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "Select " + StringConstants.valColName + " from " + schema + "." + StringConstants.metaInfoTableName + " where " + StringConstants.keyColName + " = :key";
        }
        /// <summary>
        /// Puts a {0} IN-list placeholder into the DELETE and hands it to
        /// QueryFormatter.GetFormattedInClauseQuery along with the keys. The caller must bind the
        /// returned paramNames position by position to the keys, as RemoveDataFromMetaInfotable
        /// does.
        /// </summary>
        public string CreateRemoveMultipleMetaInfoQuery(ICollection<string> keys, out string[] paramNames, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return QueryFormatter.GetFormattedInClauseQuery("delete  from " + schema + "." + StringConstants.metaInfoTableName + " where " + StringConstants.keyColName + " In ({0})", keys, out paramNames);
        }
        /// <summary>
        /// Deletes only a live row for :key in :dsId. A row already soft-deleted is left in place
        /// for clear_soft_deleted_rows to purge.
        /// </summary>
        public override string CreateRemoveSingleRecordQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "delete from " + schema + "." + StringConstants.tableName + "  where " + StringConstants.keyColName + " = :key and " + StringConstants.datasetColName + " = :dsId and  " + StringConstants.is_deleted + " = 0";
        }

        public override string CreateRemoveSingleRecordQueryForMetaInfo(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "delete from " + schema + "." + StringConstants.metaInfoTableName + " where " + StringConstants.keyColName + " = :key";
        }
        /// <summary>
        /// Returns every live key/value pair in one dataset. Soft-deleted rows are filtered out, as
        /// in every entries-table select here.
        /// </summary>
        public override string CreateSelectDatasetQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + schema + "." + StringConstants.tableName + " where " + StringConstants.datasetColName + " = :dsId and " + StringConstants.is_deleted + " =0";
        }
        public override string CreateSelectMetaInfoQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + schema + "." + StringConstants.metaInfoTableName;
        }
        /// <summary>
        /// Builds the same IN-list form as CreateRemoveMultipleMetaInfoQuery, but as a SELECT of
        /// key and value from the meta-info table.
        /// </summary>
        public string CreateSelectMultipleMetaInfoQuery(ICollection<string> keys, out string[] paramNames, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return QueryFormatter.GetFormattedInClauseQuery("Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + schema + "." + StringConstants.metaInfoTableName + " where " + StringConstants.keyColName + " In ({0})", keys, out paramNames);
        }

        /// <summary>
        /// Besides the IN-list parameters returned in paramNames, the caller must also bind :dsId,
        /// which this text adds after the IN clause.
        /// </summary>
        public override string CreateSelectMultipleRecordQuery(ICollection<string> keys, out string[] paramNames, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return QueryFormatter.GetFormattedInClauseQuery("Select " + StringConstants.keyColName + "," + StringConstants.valColName + " from " + schema + "." + StringConstants.tableName + " where " + StringConstants.keyColName + " In ({0}) and " + StringConstants.datasetColName + " = :dsId and " + StringConstants.is_deleted + " =0", keys, out paramNames);
        }

        public override string CreateSelectSingleRecordQuery(string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            return "Select " + StringConstants.valColName + " from " + schema + "." + StringConstants.tableName + " where " + StringConstants.keyColName + " = :key and " + StringConstants.datasetColName + " = :dsId and " + StringConstants.is_deleted + " =0";
        }
        
        #endregion

        #region Operations
        
        /// <summary>
        /// The order matters: both tables exist before the seed insert into the meta-info table in
        /// CreateClearSoftDeletedRowsProcedure runs. The tablespace quota is granted before the
        /// procedures are created.
        /// </summary>
        public override void CreateTable(DbConnection conn, string schema = "")
        {
            this.CreateCacheEntriesTable(conn, schema);
            this.CreateMetaInfoTable(conn, schema);
            this.AssignTablespaceQouta(conn, schema);
            this.CreateBulkUpsertProcedure(conn, schema);
            this.CreateClearSoftDeletedRowsProcedure(conn, schema);
        }
        /// <summary>
        /// Opens its own connection from the connection string and runs the full setup on it. An
        /// OracleException numbered 955 raised by any step is swallowed, so the later steps are
        /// skipped in that case. Any other error propagates, and the connection is closed in every
        /// case.
        /// </summary>
        public override void CreateTableIfNotExists(string DBConnectionString, string schema)
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            using (OracleConnection conn = new OracleConnection(DBConnectionString))
            {
                try
                {
                    conn.Open();
                    CreateTable(conn, schema);
                    this.AssignTablespaceQouta(conn, schema);
                }
                catch (OracleException e)
                {
                    if (e.Number != 955)
                        throw;
                }
                finally
                {
                    conn?.Close();
                }
            }
        }
        
        /// <summary>
        /// Sends a whole batch to the database in one procedure call. Each entry becomes a row
        /// carrying the same dataset id and the same is_deleted value. The rows are written as XML
        /// and passed as the cacheItems CLOB. Example: two entries with isDelete=false give two XML
        /// elements flagged 0, which upsert_cache_data inserts or overwrites.
        /// </summary>
        public override void UpsertCacheTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo, string DBConnectionString, bool isDelete = false, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            DataTable dataTable = CreateCacheItemsDatatable(PersistenceProviderFactory.PersistenceXmlName);

            foreach (KeyValuePair<string, StorageEntryInfo> entry in storageEntriesInfo)
            {
                DataRow row = dataTable.NewRow();
                row["key"] = entry.Key;
                row["value"] = entry.Value.Data;
                row["dataset"] = dataSetIdentifier.DatasetId;
                // isDelete picks both the flag written to each row and the procedure below. A
                // delete batch sets is_deleted=1 on rows that already exist, a soft delete,
                // instead of removing them.
                row["is_deleted"] = (isDelete == true ? 1 : 0);
                dataTable.Rows.Add(row);
            }
            // The name is schema-qualified, for example "<schema>.upsert_cache_data", because the
            // procedures are created inside that schema.
            string procedureName = isDelete ? ".update_isdeleted_flag" : ".upsert_cache_data";
            procedureName = schema+ procedureName;

            using (OracleConnection conn = new OracleConnection(DBConnectionString))
            {
                try
                {
                    conn.Open();
                    using (System.IO.StringWriter writer = new System.IO.StringWriter())
                    {
                        // WriteXml uses the DataTable name, PersistenceXmlName, as the element of
                        // each row. That name must match the XMLTable path compiled into the
                        // procedures.
                        dataTable.WriteXml(writer);
                        string xmlresult = writer.ToString();
                        using (OracleCommand mySqlCommand = new OracleCommand(procedureName, conn))
                        {
                            mySqlCommand.CommandType = CommandType.StoredProcedure;
                            OracleParameter paramEntry = new OracleParameter();
                            // The parameter name must equal the procedure's argument name,
                            // cacheItems. Clob is used so that large batches are not limited by
                            // varchar2 length.
                            paramEntry.ParameterName = "cacheItems";
                            paramEntry.OracleDbType = OracleDbType.Clob;
                            paramEntry.Direction = ParameterDirection.Input;
                            paramEntry.Value = xmlresult;
                            mySqlCommand.Parameters.Add(paramEntry);

                            mySqlCommand.ExecuteNonQuery();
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
        /// Serializes the batch into the id/item_value DataTable and passes it as the metaItems
        /// CLOB to upsert_meta_data, which inserts new ids and overwrites existing ones.
        /// </summary>
        public override void UpsertMetaInfoTable(DatasetIdentifier dataSetIdentifier, IDictionary<string, StorageEntryInfo> storageEntriesInfo, string DBConnectionString, bool isDelete = false, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            DataTable dataTable = CreateMetaInfoDatatable(PersistenceProviderFactory.MetaDataXmlName);
            foreach (KeyValuePair<string, StorageEntryInfo> entry in storageEntriesInfo)
            {
                var row = dataTable.NewRow();
                row["id"] = entry.Key;
                row["item_value"] = entry.Value.Data;

                dataTable.Rows.Add(row);
            }
            using (OracleConnection conn = new OracleConnection(DBConnectionString))
            {
                conn.Open();
                using (System.IO.StringWriter writer = new System.IO.StringWriter())
                {
                    dataTable.WriteXml(writer);
                    string xmlresult = writer.ToString();
                    using (OracleCommand mySqlCommand = new OracleCommand(schema + ".upsert_meta_data", conn))
                    {
                        mySqlCommand.CommandType = CommandType.StoredProcedure;
                        OracleParameter paramEntry = new OracleParameter();
                        paramEntry.ParameterName = "metaItems";
                        paramEntry.OracleDbType = OracleDbType.Clob;
                        paramEntry.Direction = ParameterDirection.Input;
                        paramEntry.Value = xmlresult;
                        mySqlCommand.Parameters.Add(paramEntry);
                        mySqlCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the SQL text on a connection that must already be open. The cast means that any
        /// DbConnection that is not an OracleConnection fails with InvalidCastException.
        /// </summary>
        public override void ExecuteNonQuery(string query, DbConnection conn)
        {
            using (OracleCommand myCommand = new OracleCommand(query, (OracleConnection)conn))
            {
                myCommand.ExecuteNonQuery();
            }
        }

        
        /// <summary>
        /// Parses the connection string with the Oracle builder and returns its Password field.
        /// </summary>
        public string GetPassword(string connectionString)
        {
            OracleConnectionStringBuilder connStrBuilder = new OracleConnectionStringBuilder(connectionString);

            return connStrBuilder.Password;
        }

        /// <summary>
        /// Grants the schema user unlimited quota on the USERS tablespace, so the tables created
        /// for it can store rows. The connected account needs the privilege to alter users.
        /// </summary>
        private void AssignTablespaceQouta(DbConnection conn, string schema = "")
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            string query = "ALTER USER " + schema + " QUOTA UNLIMITED ON USERS";
            this.ExecuteNonQuery(query, conn);
        }

        /// <summary>
        /// Counts matching rows in the ALL_TABLES view and throws a plain Exception when none is
        /// found. The names are compared exactly as passed, so they must match the case Oracle
        /// stored them in.
        /// </summary>
        public void VerifyTableExists(DbConnection conn, string tableName, string schema)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new ArgumentNullException(nameof(tableName));
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            using (OracleCommand cmd = new OracleCommand("SELECT count(*) FROM all_TABLES where table_name=:tableName and owner=:owner ", (OracleConnection)conn))
            {
                cmd.Parameters.Add("tableName", tableName);
                cmd.Parameters.Add("owner", schema);
                long count = Convert.ToInt64(cmd.ExecuteScalar());
                if (count == 0) throw new Exception("Table '" + tableName + "' does not exist");
            }
        }

        /// <summary>
        /// Looks the schema up in ALL_USERS and throws a plain Exception when there is no such
        /// user. As above, the comparison is exact and case-sensitive.
        /// </summary>
        public void VerifyUserExists(DbConnection conn, string schema)
        {
            if (string.IsNullOrEmpty(schema))
                throw new ArgumentNullException(nameof(schema));
            using (OracleCommand cmd = new OracleCommand("select count(*) from all_users where username=:username", (OracleConnection)conn))
            {
                cmd.Parameters.Add("username", schema);
                long count = Convert.ToInt64(cmd.ExecuteScalar());
                if (count == 0) throw new Exception("User '" + schema + "' does not exist");
            }
        }

        /// <summary>
        /// Deletes the given meta-info keys in one statement inside a transaction. Any exception
        /// rolls it back and is rethrown, and the transaction and connection are released in every
        /// case.
        /// </summary>
        public void RemoveDataFromMetaInfotable(System.Collections.Generic.ICollection<string> keys, string connectionString, string schema)
        {
            OracleTransaction dbTransaction = null;
            using (OracleConnection conn = new OracleConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // The key list and the IN-list built from keys both enumerate the same
                    // collection, so paramNames[i] lines up with keyList[i].
                    var keyList = keys.ToList();

                    dbTransaction = conn.BeginTransaction();
                    using (OracleCommand cmd = new OracleCommand(CreateRemoveMultipleMetaInfoQuery(keys, out string[] paramNames, schema), conn))
                    {
                        for (int i = 0; i < paramNames.Length; i = i + 1)
                        {
                            cmd.Parameters.Add(paramNames[i], keyList[i]);
                        }
                        cmd.Transaction = dbTransaction;
                        cmd.ExecuteNonQuery();
                        dbTransaction.Commit();
                    }
                }
                catch (Exception)
                {
                    // dbTransaction is still null if Open or BeginTransaction failed, so the null
                    // check skips rollback in that case.
                    dbTransaction?.Rollback();
                    throw;
                }
                finally
                {
                    dbTransaction?.Dispose();
                    conn?.Close();
                }
            }
        }
        #endregion
    }
}
